/*
 * Fetches calendar items for a date range from an Exchange Web Services endpoint, logging in with
 * a username and password. The public method builds a SOAP client and a calendar view and hands
 * both to the private overload. That overload sends one FindItem request for the calendar folder
 * and unwraps the first response message. The public method then closes or aborts the client and
 * returns the items as a sequence cast from an array already fetched.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using Exchange365WS;

namespace ClientPlugins.Timelines.ExchangeCalendar.LegacyApi
{
    public class ExchangeCalendarService
    {
        public static IEnumerable<CalendarItemType> GetCalendarItems(string username, string password, DateTime from, DateTime to)
        {
            // EXCHANGE_EWS_URL points the service elsewhere.
            Uri endpointUri = new Uri(Environment.GetEnvironmentVariable("EXCHANGE_EWS_URL") ?? "https://outlook.office365.com/EWS/Exchange.asmx");
            BasicHttpBinding binding = new BasicHttpBinding();
            // Transport mode sends the Basic credentials in HTTP headers over TLS, so the endpoint
            // URI must use https.
            binding.Security.Mode = BasicHttpSecurityMode.Transport;
            binding.Security.Transport.ClientCredentialType = HttpClientCredentialType.Basic;
            EndpointAddress endpoint = new EndpointAddress(endpointUri);

            ExchangeServicePortTypeClient exchangeService = new ExchangeServicePortTypeClient(binding, endpoint);
            exchangeService.ClientCredentials.UserName.UserName = username;
            exchangeService.ClientCredentials.UserName.Password = password;

            // The view caps the reply at 1000 entries, and no further request pages past them.
            CalendarViewType calendarView = new CalendarViewType()
            {
                StartDate = from,
                EndDate = to,
                MaxEntriesReturned = 1000,
                MaxEntriesReturnedSpecified = true
            };
            try
            {
                // The overload is not an iterator, so FindItem finishes before the finally block
                // closes the client, and only the per-item cast is deferred.
                return GetCalendarItems(exchangeService, calendarView);
            }
            finally
            {
                // The channel is closed, or aborted once faulted, so no connection is left open.
                if (exchangeService.State == CommunicationState.Faulted)
                    exchangeService.Abort();
                else
                    exchangeService.Close();
            }
        }

        private static IEnumerable<CalendarItemType> GetCalendarItems(ExchangeServicePortTypeClient exchangeService, CalendarViewType calendarView)
        {
            FindItemType request = new FindItemType();
            request.ParentFolderIds = new DistinguishedFolderIdType[] { new DistinguishedFolderIdType() };
            ((DistinguishedFolderIdType)request.ParentFolderIds[0]).Id = DistinguishedFolderIdNameType.calendar;
            request.ItemShape = new ItemResponseShapeType
            {
                BaseShape = DefaultShapeNamesType.AllProperties
            };
            // Shallow traversal searches the calendar folder itself, not its subfolders.
            request.Traversal = ItemQueryTraversalType.Shallow;
            request.Item = calendarView;
            FindItemResponse response = exchangeService.FindItem(new FindItemRequest(null, null, null, null, DateTimePrecisionType.Milliseconds, null, request));
            // Only the first response message is checked, matching the single folder requested.
            if (response.FindItemResponse1.ResponseMessages.Items[0].ResponseClass != ResponseClassType.Success)
            {
                throw new Exception("Failed to find calendar events: " + response.FindItemResponse1.ResponseMessages.Items[0].ResponseCode + " - " + response.FindItemResponse1.ResponseMessages.Items[0].MessageText);
            }

            ArrayOfRealItemsType arrayOfRealItemsType = (ArrayOfRealItemsType)((FindItemResponseMessageType)response.FindItemResponse1.ResponseMessages.Items[0]).RootFolder.Item;
            // A range with no items gives a null array, so an empty array is returned for callers
            // to enumerate.
            if (arrayOfRealItemsType.Items == null)
            {
                return new CalendarItemType[0];
            }

            return from item in arrayOfRealItemsType.Items
                   select (CalendarItemType)item;
        }
    }
}
