/*
 * Wizard page that adds or edits an Outlook calendar timeline. When the view loads, it fills
 * CalendarList from the Outlook calendar folders and pre-checks those already on an edited
 * timeline. When the user moves on, CanMoveToNextPage runs Save, which writes the checked folders
 * to the timeline and adds or updates it in the wizard state. This is the last page with no next
 * page, so nothing follows a successful save.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Logging;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard;

/// <summary>
/// The only page of the add-timeline wizard: lists the calendar folders and saves the checked ones as
/// the timeline's calendars.
/// </summary>
public class AddOutlookCalendarSourceTimelineViewModel : WizardModel<TimelineEditorWizardState>
{
    private readonly ITimelineFactory _timelineFactory;
    private string _title;
    private OutlookCalendarModelItem[] _calendarList = [];

    public string Title
    {
        get => _title;
        set
        {
            if (_title == value)
                return;

            _title = value;
            OnPropertyChanged(nameof(Title));
        }
    }

    public OutlookCalendarModelItem[] CalendarList
    {
        get => _calendarList;
        set
        {
            // Unlike Title, this notifies on every assignment.
            _calendarList = value;
            OnPropertyChanged(nameof(CalendarList));
        }
    }

    public AddOutlookCalendarSourceTimelineViewModel(ITimelineFactory timelineFactory)
    {
        _timelineFactory = timelineFactory;
        Name = Translation.Current[OutlookCalendarPlugin.OutlookCalendarPluginName];
        // Title starts as the translated plugin name and is replaced by the display name when an
        // existing timeline is edited.
        Title = Name;
    }

    public override void OnViewLoaded(bool isReloaded)
    {
        base.OnViewLoaded(isReloaded);
        var editedTimeline = (OutlookCalendarTimeline)State.EditedTimeline;
        if (editedTimeline != null)
            Title = editedTimeline.DisplayName;

        try
        {
            // An edited timeline's calendars are checked again by id.
            CalendarList = OutlookCalendarImporter.GetAllCalendarFolders().Select(folder => new OutlookCalendarModelItem
            {
                OutlookCalendarFolder = folder,
                IsChecked = editedTimeline != null && editedTimeline.OutlookCalendars.Any(c => c.OutlookCalendarId == folder.Id)
            }).ToArray();
        }
        catch (Exception ex)
        {
            // On failure the previous list stays, which is empty at first. Save then finds nothing
            // checked and returns false.
            ApplicationLog.WriteError(ex);
        }
    }

    private bool Save()
    {
        var checkedFolders = CalendarList.Where(item => item.IsChecked).Select(item => item.OutlookCalendarFolder).ToArray();
        // With nothing checked, Save returns false and the wizard does not move on.
        if (!checkedFolders.Any())
            return false;

        // Editing reuses the state's timeline; otherwise a new one is created with the current
        // Title.
        var timeline = (OutlookCalendarTimeline)State.EditedTimeline
                       ?? (OutlookCalendarTimeline)_timelineFactory.Create(OutlookCalendarPlugin.TimelineTypeName, Title);
        timeline.SourceTypeName = OutlookCalendarPlugin.SourceTypeName;
        // An emptied title falls back to the plugin name.
        timeline.DisplayName = string.IsNullOrEmpty(Title) ? Name : Title;
        // The calendar list is replaced, not merged. Calendars that are now unchecked are dropped,
        // and each kept one gets its colour again from GetRandomColor with the folder name.
        timeline.OutlookCalendars = checkedFolders
            .Select(folder => new OutlookCalendar { Name = folder.Name, OutlookCalendarId = folder.Id, Color = RandomColorGenerator.GetRandomColor(folder.Name) })
            .ToList();

        if (State.EditedTimeline == null)
            State.AddTimeline(timeline);
        else
            State.UpdateTimeline(timeline);
        return true;
    }

    public override WizardModel<TimelineEditorWizardState> GetNextPage() => null;

    public override bool IsLastPage => true;

    public override Task<bool> CanMoveToNextPage() => Task.FromResult(Save());
}
