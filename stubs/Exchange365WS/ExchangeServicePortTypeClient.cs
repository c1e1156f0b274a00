// Stand-in for the generated EWS client proxy (generated code that can't be had): a WCF client that
// sends the FindItem SOAP call, with only the members the Exchange plug-in calls.
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Xml.Serialization;

namespace Exchange365WS
{
    internal static class Namespaces
    {
        public const string Messages = "http://schemas.microsoft.com/exchange/services/2006/messages";
        public const string Types = "http://schemas.microsoft.com/exchange/services/2006/types";
    }

    [ServiceContract(Namespace = Namespaces.Messages)]
    [XmlSerializerFormat(SupportFaults = true)]
    public interface ExchangeServicePortType
    {
        [OperationContract(Action = Namespaces.Messages + "/FindItem", ReplyAction = "*")]
        FindItemResponse FindItem(FindItemRequest request);
    }

    public class ExchangeServicePortTypeClient : ClientBase<ExchangeServicePortType>, ExchangeServicePortType
    {
        public ExchangeServicePortTypeClient(Binding binding, EndpointAddress remoteAddress) : base(binding, remoteAddress)
        {
        }

        public FindItemResponse FindItem(FindItemRequest request) => Channel.FindItem(request);
    }

    [MessageContract(IsWrapped = false)]
    public class FindItemRequest
    {
        [MessageHeader(Namespace = Namespaces.Types)]
        public DateTimePrecisionType DateTimePrecision;

        [MessageBodyMember(Namespace = Namespaces.Messages, Order = 0)]
        public FindItemType FindItem;

        public FindItemRequest()
        {
        }

        /// <summary>The impersonation, security context, culture, server version and time zone headers are not sent.</summary>
        public FindItemRequest(object exchangeImpersonation, object serializedSecurityContext, object mailboxCulture, object requestServerVersion,
            DateTimePrecisionType dateTimePrecision, object timeZoneContext, FindItemType findItem)
        {
            DateTimePrecision = dateTimePrecision;
            FindItem = findItem;
        }
    }

    [MessageContract(IsWrapped = false)]
    public class FindItemResponse
    {
        [MessageBodyMember(Name = "FindItemResponse", Namespace = Namespaces.Messages, Order = 0)]
        public FindItemResponseType FindItemResponse1;
    }

    [XmlType(Namespace = Namespaces.Types)]
    public enum DateTimePrecisionType
    {
        Seconds,
        Milliseconds
    }

    [XmlType(Namespace = Namespaces.Messages)]
    public class FindItemType
    {
        [XmlElement(Namespace = Namespaces.Messages, Order = 0)]
        public ItemResponseShapeType ItemShape { get; set; }

        /// <summary>
        /// Only CalendarView is mapped here, while the generated proxy's Item also takes other
        /// views, such as IndexedPageItemView.
        /// </summary>
        [XmlElement("CalendarView", typeof(CalendarViewType), Namespace = Namespaces.Messages, Order = 1)]
        public object Item { get; set; }

        [XmlArray(Namespace = Namespaces.Messages, Order = 2)]
        [XmlArrayItem("DistinguishedFolderId", typeof(DistinguishedFolderIdType), Namespace = Namespaces.Types)]
        public BaseFolderIdType[] ParentFolderIds { get; set; }

        [XmlAttribute]
        public ItemQueryTraversalType Traversal { get; set; }
    }

    [XmlType(Namespace = Namespaces.Types)]
    public class ItemResponseShapeType
    {
        [XmlElement(Namespace = Namespaces.Types)]
        public DefaultShapeNamesType BaseShape { get; set; }
    }

    [XmlType(Namespace = Namespaces.Types)]
    public enum DefaultShapeNamesType
    {
        IdOnly,
        Default,
        AllProperties
    }

    [XmlType(Namespace = Namespaces.Types)]
    public enum ItemQueryTraversalType
    {
        /// <summary>
        /// Only Shallow exists here; the EWS schema also defines SoftDeleted and Associated.
        /// </summary>
        Shallow
    }

    [XmlType(Namespace = Namespaces.Types)]
    public class CalendarViewType
    {
        [XmlAttribute]
        public int MaxEntriesReturned { get; set; }

        [XmlIgnore]
        public bool MaxEntriesReturnedSpecified { get; set; }

        [XmlAttribute]
        public DateTime StartDate { get; set; }

        [XmlAttribute]
        public DateTime EndDate { get; set; }
    }

    [XmlInclude(typeof(DistinguishedFolderIdType))]
    [XmlType(Namespace = Namespaces.Types)]
    public abstract class BaseFolderIdType
    {
    }

    [XmlType(Namespace = Namespaces.Types)]
    public class DistinguishedFolderIdType : BaseFolderIdType
    {
        [XmlAttribute]
        public DistinguishedFolderIdNameType Id { get; set; }
    }

    [XmlType(Namespace = Namespaces.Types)]
    public enum DistinguishedFolderIdNameType
    {
        /// <summary>
        /// Only calendar exists here, out of the many distinguished folder names the EWS schema
        /// defines, such as inbox and contacts.
        /// </summary>
        calendar
    }

    [XmlType(Namespace = Namespaces.Messages)]
    public class FindItemResponseType
    {
        [XmlElement(Namespace = Namespaces.Messages)]
        public ArrayOfResponseMessagesType ResponseMessages { get; set; }
    }

    [XmlType(Namespace = Namespaces.Messages)]
    public class ArrayOfResponseMessagesType
    {
        /// <summary>
        /// Only FindItemResponseMessage elements are read here; the generated type maps many other
        /// response message elements.
        /// </summary>
        [XmlElement("FindItemResponseMessage", typeof(FindItemResponseMessageType), Namespace = Namespaces.Messages)]
        public ResponseMessageType[] Items { get; set; }
    }

    [XmlInclude(typeof(FindItemResponseMessageType))]
    [XmlType(Namespace = Namespaces.Messages)]
    public class ResponseMessageType
    {
        [XmlElement(Namespace = Namespaces.Messages, Order = 0)]
        public string MessageText { get; set; }

        [XmlElement(Namespace = Namespaces.Messages, Order = 1)]
        public string ResponseCode { get; set; }

        [XmlAttribute]
        public ResponseClassType ResponseClass { get; set; }
    }

    [XmlType(Namespace = Namespaces.Types)]
    public enum ResponseClassType
    {
        Success,
        Warning,
        Error
    }

    [XmlType(Namespace = Namespaces.Messages)]
    public class FindItemResponseMessageType : ResponseMessageType
    {
        [XmlElement(Namespace = Namespaces.Messages, Order = 0)]
        public FindItemParentType RootFolder { get; set; }
    }

    [XmlType(Namespace = Namespaces.Types)]
    public class FindItemParentType
    {
        /// <summary>
        /// Only Items is read here. Grouped results and paging attributes such as TotalItemsInView
        /// and IncludesLastItemInRange are dropped, although the generated proxy reads them.
        /// </summary>
        [XmlElement("Items", typeof(ArrayOfRealItemsType), Namespace = Namespaces.Types)]
        public object Item { get; set; }
    }

    [XmlType(Namespace = Namespaces.Types)]
    public class ArrayOfRealItemsType
    {
        /// <summary>
        /// Only CalendarItem elements deserialize here; the generated type also maps Message,
        /// Contact, Task and other item kinds.
        /// </summary>
        [XmlElement("CalendarItem", typeof(CalendarItemType), Namespace = Namespaces.Types)]
        public ItemType[] Items { get; set; }
    }

    [XmlInclude(typeof(CalendarItemType))]
    [XmlType(Namespace = Namespaces.Types)]
    public class ItemType
    {
        [XmlElement(Order = 0)]
        public ItemIdType ItemId { get; set; }

        [XmlElement(Order = 1)]
        public string Subject { get; set; }

        [XmlArray(Order = 2)]
        [XmlArrayItem("String", IsNullable = false)]
        public string[] Categories { get; set; }
    }

    [XmlType(Namespace = Namespaces.Types)]
    public class ItemIdType
    {
        [XmlAttribute]
        public string Id { get; set; }
    }

    [XmlType(Namespace = Namespaces.Types)]
    public class CalendarItemType : ItemType
    {
        [XmlElement(Order = 0)]
        public DateTime Start { get; set; }

        [XmlElement(Order = 1)]
        public DateTime End { get; set; }

        [XmlElement(Order = 2)]
        public bool IsAllDayEvent { get; set; }

        [XmlElement(Order = 3)]
        public string Location { get; set; }
    }
}
