/*
 * A bindable wizard item pairing an Outlook calendar folder with a checked flag. Both setters
 * raise PropertyChanged only when the value really changes.
 */
using System.ComponentModel;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard;

public class OutlookCalendarModelItem : INotifyPropertyChanged
{
    private bool _isChecked;
    private OutlookCalendarFolder _outlookCalendarFolder;

    public bool IsChecked
    {
        get => _isChecked;
        set
        {
            if (_isChecked == value)
            {
                return;
            }

            _isChecked = value;
            OnPropertyChanged("IsChecked");
        }
    }

    public OutlookCalendarFolder OutlookCalendarFolder
    {
        get => _outlookCalendarFolder;
        set
        {
            // Compared by reference, so a distinct but equal folder object still raises a
            // notification.
            if (ReferenceEquals(_outlookCalendarFolder, value))
            {
                return;
            }

            _outlookCalendarFolder = value;
            OnPropertyChanged("OutlookCalendarFolder");
        }
    }

    protected void OnPropertyChanged(string propertyName)
    {
        PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Starts with an empty delegate, so OnPropertyChanged can invoke it without a null check.
    /// </summary>
    public event PropertyChangedEventHandler PropertyChanged = delegate { };
}
