using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using CyreNia.Generate;
using CyreNia.Localization;
using CyreNia.Services;
using CyreNia.Model;
using CyreNia.Properties;
using MaterialDesignThemes.Wpf;
using GalaSoft.MvvmLight.CommandWpf;
using CyreNia.ViewModel.Generate;
using CyreNia.Behaviour;
using CyreNia.Helpers;

namespace CyreNia.ViewModel
{
    public class RecordEditViewModel : MyViewModelBase
    {
        private Profile profile;
        private CreateChartManager createChartManager;

        public RelayCommand SaveCommand { get; private set; }
        public RelayCommand CancelCommand { get; private set; }
        public RelayCommand GainApplyCommand { get; private set; }
        public RelayCommand GainCancelCommand { get; private set; }
        public RelayCommand<KeyEventArgs> KeyDownCommand { get; private set; }
        public RelayCommand<SelectionChangedEventArgs> SelectionChangedCommand { get; private set; }
        public RelayCommand AddCommand { get; private set; }
        public RelayCommand SubtractCommand { get; private set; }
        public RelayCommand ShiftCancelCommand { get; private set; }
        public RelayCommand TimeAdjustApplyCommand { get; private set; }
        public RelayCommand TimeAdjustCancelCommand { get; private set; }
        public RelayCommand PointScaleApplyCommand { get; private set; }
        public RelayCommand PointScaleCancelCommand { get; private set; }
        public RelayCommand InvertApplyCommand { get; private set; }
        public RelayCommand InvertCancelCommand { get; private set; }
        public RelayCommand PointIntervalApplyCommand { get; private set; }
        public RelayCommand PointIntervalCancelCommand { get; private set; }
        public RelayCommand AskCommand { get; private set; }
        public RelayCommand AskStopCommand { get; private set; }
        public RelayCommand AskApplyCommand { get; private set; }
        public RelayCommand AskCancelCommand { get; private set; }
        public RelayCommand ClearSelectionCommand { get; private set; }
        public RelayCommand<KeyEventArgs> GridPreviewKeyDownCommand { get; private set; }

        /// <summary>
        /// The chart whose clicks on empty space clear the selection.
        /// </summary>
        private EditChart clearClickChart;

        /// <summary>
        /// Whether this session edits Speed (as opposed to Position).
        /// </summary>
        private bool isSpeed;

        /// <summary>
        /// The Shift value, applied to the selected points as it changes until Add settles it or Cancel
        /// takes it back.
        /// </summary>
        private double addSubtractValue = 0.0;

        private CyreNia.Model.Sample unfilteredRecordedSample;

        public RecordEditViewModel(Profile profile, IDataService dataService, IDialogService dialogService,
            CreateChartManager createChartManager, bool isSpeed, PointAsk ask = null,
            AiModelChooser askChooser = null)
            : base(dataService, dialogService)
        {
            this.profile = profile;
            this.createChartManager = createChartManager;
            this.isSpeed = isSpeed;
            // Speed is never edited through the model.
            this.ask = isSpeed ? null : ask;
            AskChooser = askChooser ?? new AiModelChooser(AiWindow.Ask);

            SaveCommand = new RelayCommand(Save, () => Settled);
            CancelCommand = new RelayCommand(Cancel);
            KeyDownCommand = new RelayCommand<KeyEventArgs>(KeyDown);
            SelectionChangedCommand = new RelayCommand<SelectionChangedEventArgs>(SelectionChanged);
            GainApplyCommand = new RelayCommand(GainApply, () => FilterGainButtonEnabled);
            GainCancelCommand = new RelayCommand(GainCancel, () => FilterGainButtonEnabled);
            AddCommand = new RelayCommand(Add, () => ShiftButtonEnabled);
            SubtractCommand = new RelayCommand(Subtract, () => ShiftButtonEnabled);
            ShiftCancelCommand = new RelayCommand(ShiftCancel, () => ShiftButtonEnabled);
            TimeAdjustApplyCommand = new RelayCommand(TimeAdjustApply, () => TimeAdjustButtonEnabled);
            TimeAdjustCancelCommand = new RelayCommand(TimeAdjustCancel, () => TimeAdjustButtonEnabled);
            PointScaleApplyCommand = new RelayCommand(PointScaleApply, () => PointScaleButtonEnabled);
            PointScaleCancelCommand = new RelayCommand(PointScaleCancel, () => PointScaleButtonEnabled);
            InvertApplyCommand = new RelayCommand(InvertApply, () => InvertButtonEnabled);
            InvertCancelCommand = new RelayCommand(InvertCancel, () => InvertButtonEnabled);
            PointIntervalApplyCommand = new RelayCommand(PointIntervalApply, () => PointIntervalButtonEnabled);
            PointIntervalCancelCommand = new RelayCommand(PointIntervalCancel, () => PointIntervalButtonEnabled);
            AskCommand = new RelayCommand(Ask, () => AskButtonEnabled);
            AskStopCommand = new RelayCommand(AskStop, () => IsAsking && !askStopping);
            AskApplyCommand = new RelayCommand(AskApply, () => AskKeepEnabled);
            AskCancelCommand = new RelayCommand(AskCancel, () => AskKeepEnabled);
            ClearSelectionCommand = new RelayCommand(ClearSelection, () => CanClearSelection);
            GridPreviewKeyDownCommand = new RelayCommand<KeyEventArgs>(GridPreviewKeyDown);
        }

        /// <summary>
        /// Whether the current selection can be cleared, which means it’s not empty and committed, and not
        /// mid‑adjust (clearing mid‑adjust would desync the chart and the model selections).
        /// </summary>
        public bool CanClearSelection => HasSelection && Settled;

        /// <summary>
        /// The format for the values in the recorded points grid, whichever axis is being edited.
        /// </summary>
        public string ValueFormat => PointFormat.FormatFor(profile?.Axis);

        /// <summary>
        /// Whether everything has been settled, which means nothing is pending to Save or Cancel.
        /// </summary>
        public bool Settled => TimeAdjust == 0 && FilterGain == 0 && PositionScale == 100 && !PointIntervalPending && !ShiftPending
            && !Inverted && !AskBusy;

        /// <summary>
        /// The grid is read‑only while an adjustment has not been committed, so nothing can be changed
        /// underneath it.
        /// </summary>
        public bool GridReadOnly => !Settled;

        /// <summary>
        /// Each of these properties is Settled without its own term, so only one kind of adjustment
        /// can be pending at a time, and the one in progress stays usable. Time adjustment also
        /// needs a stretchable selection, except while a value is already pending, so the user can
        /// still take it back after the selection changes.
        /// </summary>
        public bool TimeAdjustEnabled => FilterGain == 0 && PositionScale == 100 && !PointIntervalPending && !ShiftPending
            && !Inverted && !AskBusy && (TimeAdjust != 0 || StretchAllowed);
        public bool FilterGainEnabled => TimeAdjust == 0 && PositionScale == 100 && !PointIntervalPending && !ShiftPending
            && !Inverted && !AskBusy && (FilterGain != 0 || SmoothingAllowed);
        public bool AddSubtractEnabled => TimeAdjust == 0 && FilterGain == 0 && PositionScale == 100 && !PointIntervalPending && !Inverted
            && !AskBusy;
        public bool ScalePointsEnabled => TimeAdjust == 0 && FilterGain == 0 && !PointIntervalPending && !ShiftPending && !Inverted
            && !AskBusy;
        public bool PointIntervalEnabled => TimeAdjust == 0 && FilterGain == 0 && PositionScale == 100 && !ShiftPending && !Inverted
            && !AskBusy;
        public bool InvertEnabled => TimeAdjust == 0 && FilterGain == 0 && PositionScale == 100 && !PointIntervalPending && !ShiftPending
            && !AskBusy;
        public bool AskEnabled => TimeAdjust == 0 && FilterGain == 0 && PositionScale == 100 && !PointIntervalPending && !ShiftPending
            && !Inverted;

        public bool TimeAdjustButtonEnabled => TimeAdjustEnabled && TimeAdjust != 0;
        public bool FilterGainButtonEnabled => FilterGainEnabled && !Utilities.AboutEqual(FilterGain, 0);
        public bool PointScaleButtonEnabled => ScalePointsEnabled && !Utilities.AboutEqual(PositionScale, 100);
        public bool PointIntervalButtonEnabled => PointIntervalEnabled && PointIntervalPending;
        public bool ShiftButtonEnabled => AddSubtractEnabled && !Utilities.AboutEqual(AddSubtractValue, 0);
        public bool InvertButtonEnabled => InvertEnabled && Inverted;
        public bool AskButtonEnabled => AskOffered && AskEnabled && !IsAsking && !string.IsNullOrWhiteSpace(AskText);
        public bool AskKeepEnabled => AskEnabled && AskPending && !IsAsking;

        public int SelectionSpan => dataService.RecordedPoints.SelectionSpan;
        public int SelectedPointCount => dataService.RecordedPoints.SelectedPointCount;
        public bool IsGappedSelection => dataService.RecordedPoints.IsGappedSelection;
        /// <summary>
        /// Whether any points are selected.
        /// </summary>
        public bool HasSelection => dataService.RecordedPoints.HasSelection;

        /// <summary>
        /// Whether the selected points can be stretched or shortened, which takes at least two of them
        /// without gaps between.
        /// </summary>
        public bool StretchAllowed => SelectionSpan >= 2 && !IsGappedSelection;

        /// <summary>
        /// Whether the selected points include at least three in a row. With fewer - including selections
        /// split by gaps - the smoothing would do nothing.
        /// </summary>
        public bool SmoothingAllowed => dataService.RecordedPoints.LongestSelectedRun >= 3;

        /// <summary>
        /// What the buttons above the grid apply to. It has to be spelled out, because without it they read
        /// as applying to the whole recording, which most of them don’t.
        /// </summary>
        public string AppliesTo => dataService.RecordedPoints.AppliesTo(PointIntervalPending);

        /// <summary>
        /// The unit shown beside the Shift value, per second when editing speed.
        /// </summary>
        public string ShiftUnit
        {
            get
            {
                // Null when no unit is known, so nothing is shown beside the value. A unit of "mm"
                // becomes "mm/sec" for speed.
                string unit = profile == null || profile.Axis == null ? null : profile.Axis.AxisProperties.UnitName;
                if (string.IsNullOrEmpty(unit))
                {
                    return null;
                }
                return isSpeed ? unit + "/sec" : unit;
            }
        }

        /// <summary>
        /// The interval before the pending change, or -1 when none is pending.
        /// </summary>
        private int originalInterval = -1;

        /// <summary>
        /// A value of -1 in originalInterval means nothing is pending. Any interval of zero or more
        /// that has been recorded means something is.
        /// </summary>
        public bool PointIntervalPending => originalInterval >= 0;

        public int Interval
        {
            get => dataService.RecordedPoints.Interval;
            set
            {
                if (value == dataService.RecordedPoints.Interval)
                    return;

                // The value from before the first change is recorded only once. Going from 20 to
                // 25 to 30 still keeps 20 to restore on Cancel.
                if (originalInterval < 0)
                    originalInterval = dataService.RecordedPoints.Interval;

                dataService.RecordedPoints.Interval = value;

                // A value that comes back to what it was lifts the pending state again.
                if (value == originalInterval)
                    originalInterval = -1;

                RaisePropertyChanged(nameof(Interval));
                RaiseEnabled();
            }
        }

        /// <summary>
        /// Writes the starting value without going through the change‑detection: the form opens having
        /// applied nothing, so it has nothing to undo.
        /// </summary>
        private void InitialiseInterval(int interval)
        {
            dataService.RecordedPoints.Interval = interval;
            originalInterval = -1;

            RaisePropertyChanged(nameof(Interval));
            RaiseEnabled();
        }

        public int TimeAdjust
        {
            get => dataService.RecordedPoints.TimeAdjust;
            set
            {
                if (value != dataService.RecordedPoints.TimeAdjust)
                {
                    // Rounds away from zero to a whole number of intervals, so a time adjustment
                    // always moves by complete points. With an Interval of 20, a value of 25
                    // becomes ((25 + 19) / 20) * 20 = 40, and -25 becomes ((-25 - 19) / 20) * 20 =
                    // -40, because integer division truncates toward zero. A value of 0 stays 0.
                    // Interval has to be above zero here.
                    if (value >= 0)
                        value = ((value + Interval - 1) / Interval) * Interval;
                    else
                        value = ((value - Interval + 1) / Interval) * Interval;

                    dataService.RecordedPoints.TimeAdjust = value;
                }
                // Raised even when the stored value did not change, so a bound control that sent
                // an in-between value reads back the rounded one.
                RaisePropertyChanged(nameof(TimeAdjust));
                RaiseEnabled();
            }
        }

        public double PositionScale
        {
            get => dataService.RecordedPoints.PositionScale;
            set
            {
                // Rounded so that a slider landing a hair off 100 counts as exactly 100. For
                // example, 99.996 becomes 100.00, which Settled and the other exact comparisons
                // with 100 then treat as unscaled.
                value = Math.Round(value, 2);
                if (!Utilities.AboutEqual(value, dataService.RecordedPoints.PositionScale))
                    dataService.RecordedPoints.PositionScale = value;

                RaisePropertyChanged(nameof(PositionScale));
                RaiseEnabled();
            }
        }

        /// <summary>
        /// Whether the selected points are to be inverted; pending until applied or cancelled.
        /// </summary>
        public bool Inverted
        {
            get => dataService.RecordedPoints.Inverted;
            set
            {
                if (value != dataService.RecordedPoints.Inverted)
                    dataService.RecordedPoints.Inverted = value;

                RaisePropertyChanged(nameof(Inverted));
                RaiseEnabled();
            }
        }

        /// <summary>
        /// Inverting is offered for positions only, not for speeds.
        /// </summary>
        public bool InvertOffered => !isSpeed;

        public double FilterGain
        {
            get => dataService.RecordedPoints.FilterGain;
            set
            {
                // Rounded to three places for the same reason as PositionScale: Settled compares
                // FilterGain with 0 exactly, so a value like 0.0004 has to come out as 0.
                value = Math.Round(value, 3);
                if (!Utilities.AboutEqual(value, dataService.RecordedPoints.FilterGain))
                    dataService.RecordedPoints.FilterGain = value;

                RaisePropertyChanged(nameof(FilterGain));
                RaiseEnabled();
            }
        }

        private void RaiseEnabled()
        {
            RaisePropertyChanged(nameof(TimeAdjustEnabled));
            RaisePropertyChanged(nameof(FilterGainEnabled));
            RaisePropertyChanged(nameof(AddSubtractEnabled));
            RaisePropertyChanged(nameof(ScalePointsEnabled));
            RaisePropertyChanged(nameof(PointIntervalEnabled));
            RaisePropertyChanged(nameof(InvertEnabled));
            RaisePropertyChanged(nameof(InvertButtonEnabled));
            RaisePropertyChanged(nameof(AskEnabled));
            RaisePropertyChanged(nameof(AskButtonEnabled));
            RaisePropertyChanged(nameof(AskKeepEnabled));
            RaisePropertyChanged(nameof(AskPending));
            RaisePropertyChanged(nameof(AskTextReadOnly));
            RaisePropertyChanged(nameof(AdjustModeEnabled));
            RaisePropertyChanged(nameof(PointScaleButtonEnabled));
            RaisePropertyChanged(nameof(PointIntervalButtonEnabled));
            RaisePropertyChanged(nameof(TimeAdjustButtonEnabled));
            RaisePropertyChanged(nameof(FilterGainButtonEnabled));
            RaisePropertyChanged(nameof(ShiftButtonEnabled));
            RaisePropertyChanged(nameof(SelectionSpan));
            RaisePropertyChanged(nameof(SelectedPointCount));
            RaisePropertyChanged(nameof(IsGappedSelection));
            RaisePropertyChanged(nameof(HasSelection));
            RaisePropertyChanged(nameof(StretchAllowed));
            RaisePropertyChanged(nameof(SmoothingAllowed));
            RaisePropertyChanged(nameof(AppliesTo));
            RaisePropertyChanged(nameof(PointIntervalPending));
            RaisePropertyChanged(nameof(ShiftPending));
            RaisePropertyChanged(nameof(GridReadOnly));
            RaisePropertyChanged(nameof(Settled));
            RaisePropertyChanged(nameof(CanClearSelection));
            RefreshChips();

            AskCommand?.RaiseCanExecuteChanged();
            AskStopCommand?.RaiseCanExecuteChanged();
            AskApplyCommand?.RaiseCanExecuteChanged();
            AskCancelCommand?.RaiseCanExecuteChanged();
            SaveCommand?.RaiseCanExecuteChanged();
            ClearSelectionCommand?.RaiseCanExecuteChanged();

            // While anything is pending, the chart is locked to match the read-only grid, so
            // neither can change points under a preview.
            if (createChartManager?.CreateChart != null)
                createChartManager.CreateChart.EditLocked = GridReadOnly;
        }

        /// <summary>
        /// Whether part of the Shift value has been applied, which means there’s something pending that
        /// the Shift buttons should settle.
        /// </summary>
        public bool ShiftPending => !Utilities.AboutEqual(appliedShift, 0);

        /// <summary>
        /// What has been applied so far from the Shift value, so that moving the value again replaces that
        /// much rather than adding to it.
        /// </summary>
        private double appliedShift = 0.0;

        public double AddSubtractValue
        {
            get => addSubtractValue;
            set
            {
                // Nothing to do when the value hasn't changed.
                if (Utilities.AboutEqual(value, addSubtractValue))
                    return;
                // The selection range is held while a shift is pending, so the shift keeps applying to the
                // same points.
                if (!ShiftPending)
                    dataService.RecordedPoints.LockSelectionRange();

                // Only the difference from what is already applied goes onto the points. Moving
                // the value from 5 to 8 adds 3, and moving it back to 0 takes off the whole 8.
                double change = value - appliedShift;
                if (!Utilities.AboutEqual(change, 0))
                    dataService.RecordedPoints.Add(change);

                appliedShift = value;

                // This reads appliedShift after it was updated. The selection range is released
                // only when the net shift has come back to zero, which pairs it with the lock
                // taken above when the first nonzero value arrived.
                if (!ShiftPending)
                    dataService.RecordedPoints.UnlockSelectionRange();

                Set(ref addSubtractValue, value);
                RaiseEnabled();
            }
        }

        public static DoubleCollection Ticks
        {
            get
            {
                DoubleCollection ticks = new DoubleCollection();
                // A new collection is built on each read, with a tick at every multiple of
                // RecordEditTickFrequency from the rounded-up minimum to the maximum. A minimum of
                // 2.5, a maximum of 50 and a frequency of 10 give 10, 20, 30, 40 and 50.
                for (int tick = (int)Math.Ceiling(Settings.Default.MinimumInterval); tick <= Settings.Default.MaxInterval; tick++)
                    if (tick % Settings.Default.RecordEditTickFrequency == 0)
                        ticks.Add(tick);

                return ticks;
            }
        }

        /// <summary>
        /// True if the edit mode initialised; false if it could not (which has been logged), in which case
        /// the caller must not open this screen, since it has no editable data set to work with.
        /// </summary>
        public bool Initialize()
        {
            // A chart without a context menu is given one, so the insert and delete items always
            // have somewhere to go.
            if (createChartManager.CreateChart.Chart.ContextMenu == null)
                createChartManager.CreateChart.Chart.ContextMenu = new ContextMenu();

            insertMenuItem = new MenuItem() { Header = UIStrings.RecordEditInsert, Command = RecordedPointInsertCommand, InputGestureText = "Ins", Icon = new PackIcon() { Kind = PackIconKind.CursorSingle } };
            deleteMenuItem = new MenuItem() { Header = UIStrings.RecordEditDelete, Command = RecordedPointDeleteCommand, InputGestureText = "Del", Icon = new PackIcon() { Kind = PackIconKind.LocationRemove } };

            createChartManager.CreateChart.Chart.ContextMenu.Items.Add(insertMenuItem);
            createChartManager.CreateChart.Chart.ContextMenu.Items.Add(deleteMenuItem);
            createChartManager.CreateChart.Chart.ContextMenu.Opened += ChartContextMenu_Opened;

            InitialiseInterval(PointTiming.IntervalMs(profile.RecordedSample.Interval));

            // Removed before being added, so running Initialize again does not attach the handler
            // twice.
            createChartManager.CreateChart.Chart.KeyDown -= Chart_KeyDown;
            createChartManager.CreateChart.Chart.KeyDown += Chart_KeyDown;

            // Clicking empty space on the chart clears the selection.
            if (clearClickChart != null)
                clearClickChart.EmptyAreaClicked -= Chart_EmptyAreaClicked;
            clearClickChart = createChartManager.CreateChart;
            clearClickChart.EmptyAreaClicked += Chart_EmptyAreaClicked;

            // The points are built from a new Sample. Only Save writes the profile's own sample.
            if (isSpeed)
            {
                unfilteredRecordedSample = new CyreNia.Model.Sample(profile.RecordedSample.Speed);
                dataService.RecordedPoints.AddSample(unfilteredRecordedSample);
            }
            else
            {
                unfilteredRecordedSample = new CyreNia.Model.Sample(profile.RecordedSample);
                dataService.RecordedPoints.AddSample(unfilteredRecordedSample);
            }

            // Runs before StartEditing, so the enabled states reflect the loaded points while the
            // chart starts.
            RaiseEnabled();

            // Started only once the chart is ready to draw on.
            if (!createChartManager.StartEditing(profile, isSpeed))
            {
                Log.ErrorFormat("RecordEditViewModel: Initialize: no chart series for profile {0} ({1}); the edit session was not started.",
                    profile.Name, profile.Id);
                return false;
            }

            // Only once editing has really begun, so a failed start doesn't block saving for good.
            dataService.InEdit = true;
            return true;
        }

        private void Save()
        {
            // Save is enabled only when Settled, so no preview is pending in the series written
            // here.
            var saveSeries = createChartManager.CreateChart.EditPositionSeries;
            if (saveSeries == null)
            {
                // There's nothing to write a saved profile from, so it is left as it was.
                Log.ErrorFormat("RecordEditViewModel: Save: no chart series for profile {0} ({1}); the profile was left unchanged.",
                    profile.Name, profile.Id);
                dialogService.MessageDialog(ErrorStrings.EditSaveError, MessageKind.Error);
                return;
            }

            // Collects all the changes into one, so the saved profile is recompiled once rather than for
            // each change.
            profile.RecordedSample.BeginUpdate();
            profile.RecordedSample.Interval = Interval;
            profile.RecordedSample.YValues = saveSeries.SamplesDouble.ToList();
            // Runs after the new interval and values are in place, since speed is set from them.
            profile.RecordedSample.SetSpeedFromPosition();
            profile.RecordedSample.EndUpdate();
            Cancel(); // Since we're storing a modified profile, we need to revert the display back to the original profile.
        }

        private void Cancel()
        {
            // Editing stops on the chart before Cleanup clears the points it draws from. The
            // completion message goes out last, when InEdit is already false.
            createChartManager.StopEditing();
            Cleanup();

            dataService.InEdit = false;
            MessengerInstance.Send(new RecordEditCompleteMessage());
        }

        private void GainApply()
        {
            // The preview is applied before the gain goes back to 0. The setter then lifts the
            // pending state and refreshes every enabled state.
            dataService.RecordedPoints.ApplyGain();
            FilterGain = 0;
        }

        private void GainCancel()
        {
            // Returning the preview value to neutral is all a cancel needs, since nothing has been
            // applied yet.
            FilterGain = 0;
        }

        private void Add()
        {
            // The shift is already applied; this settles it and starts the next one from zero.
            dataService.RecordedPoints.UnlockSelectionRange();
            appliedShift = 0;
            addSubtractValue = 0;
            RaisePropertyChanged(nameof(AddSubtractValue));
            RaiseEnabled();
        }

        private void Subtract()
        {
            // The shift is already applied as +v: taking it off twice leaves the points at -v, then it is settled as Add does.
            dataService.RecordedPoints.Subtract(2 * appliedShift);
            Add();
        }

        private void ShiftCancel()
        {
            // Takes back exactly what has been applied. The range is unlocked only afterwards, so
            // the reversal lands on the same points the shift went to.
            if (!Utilities.AboutEqual(appliedShift, 0))
                dataService.RecordedPoints.Add(-appliedShift);

            dataService.RecordedPoints.UnlockSelectionRange();
            appliedShift = 0;
            addSubtractValue = 0;
            RaisePropertyChanged(nameof(AddSubtractValue));
            RaiseEnabled();
        }

        private void PointIntervalApply()
        {
            // The new interval is already in place; only the pending state is dropped.
            originalInterval = -1;
            RaisePropertyChanged(nameof(Interval));
            RaiseEnabled();
        }

        private void PointIntervalCancel()
        {
            // Writes the collection directly instead of going through the Interval setter, which
            // would record a new original value.
            if (originalInterval >= 0)
                dataService.RecordedPoints.Interval = originalInterval;

            originalInterval = -1;
            RaisePropertyChanged(nameof(Interval));
            RaiseEnabled();
        }

        private void TimeAdjustApply()
        {
            dataService.RecordedPoints.TimeAdjustApply();
            TimeAdjust = 0;
        }

        private void TimeAdjustCancel()
        {
            TimeAdjust = 0;
        }

        private void PointScaleApply()
        {
            dataService.RecordedPoints.PositionScaleApply();
            PositionScale = 100;
        }

        private void PointScaleCancel()
        {
            PositionScale = 100;
        }

        private void InvertApply()
        {
            dataService.RecordedPoints.InvertApply();
            Inverted = false;
        }

        private void InvertCancel()
        {
            Inverted = false;
        }

        /// <summary>
        /// Whether there is a conversation with the model to offer - present only when this session was
        /// started with one.
        /// </summary>
        public bool AskOffered => ask != null;

        /// <summary>
        /// Whether the conversation is the one shown, rather than the manual controls.
        /// </summary>
        public bool ShowsAi => AskOffered && Settings.Default.PointEditorAi;

        public bool AdjustManual
        {
            get => !ShowsAi;
            // Radio-style pair: only the side being checked acts, and the uncheck that comes from
            // the other side is ignored.
            set { if (value) ChooseAi(false); }
        }

        public bool AdjustAi
        {
            get => ShowsAi;
            set { if (value) ChooseAi(true); }
        }

        private void ChooseAi(bool ai)
        {
            // Does nothing when there is no conversation or the choice is unchanged, so the
            // setting is not saved needlessly.
            if (!AskOffered || Settings.Default.PointEditorAi == ai)
                return;

            Settings.Default.PointEditorAi = ai;
            Settings.Default.Save();
            RaisePropertyChanged(nameof(ShowsAi));
            RaisePropertyChanged(nameof(AdjustManual));
            RaisePropertyChanged(nameof(AdjustAi));
        }

        /// <summary>
        /// Whether the switch above is usable - not mid-question, when the buttons it hides are the ones running.
        /// </summary>
        public bool AdjustModeEnabled => AskOffered && AskEnabled && !AskBusy;

        private readonly ObservableCollection<AskEntry> askEntries = new ObservableCollection<AskEntry>();

        /// <summary>
        /// The conversation, oldest first.
        /// </summary>
        public ObservableCollection<AskEntry> AskEntries => askEntries;

        public bool HasAskEntries => askEntries.Count > 0;

        /// <summary>
        /// What would be asked next.
        /// </summary>
        private string askText = "";

        public string AskText
        {
            get => askText;
            set
            {
                // Null becomes an empty string, so Trim in Ask and the whitespace test in
                // AskButtonEnabled never see null. Set returns false when the value is unchanged,
                // and then nothing is raised.
                if (!Set(ref askText, value ?? ""))
                    return;

                RaisePropertyChanged(nameof(AskButtonEnabled));
                AskCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Whether a question is running, and whether that question is being stopped - once it has
        /// finished, these are false again until the next one.
        /// </summary>
        private bool isAsking;
        private bool askStopping;

        public bool IsAsking
        {
            get => isAsking;
            private set
            {
                if (isAsking == value)
                    return;

                // Raised only on a real change.
                isAsking = value; RaisePropertyChanged(nameof(IsAsking));
            }
        }

        /// <summary>
        /// Whether there is a change on the selection that was answered but not yet applied or dropped.
        /// </summary>
        public bool AskPending => dataService.RecordedPoints.AskPending;

        /// <summary>
        /// Chooses the model that questions are put to.
        /// </summary>
        public AiModelChooser AskChooser { get; private set; }

        /// <summary>
        /// Whether something is happening that must not be read past - a question running, or an answer
        /// waiting for Apply or Cancel.
        /// </summary>
        private bool AskBusy => IsAsking || AskPending;

        /// <summary>
        /// Frozen while a question is being answered.
        /// </summary>
        public bool AskTextReadOnly => IsAsking;

        /// <summary>
        /// Asks the model to change the selected points, or the whole take when none are ticked.
        /// </summary>
        private async void Ask()
        {
            // Checked again here because the command may be run after its enabled state was last
            // refreshed.
            if (!AskButtonEnabled)
                return;

            // Checked before BeginAsk so that a missing key leaves the points untouched.
            if (!ApiKeyStore.HasKey)
            {
                dialogService.MessageDialog(UIStrings.GenerateNeedsKey, MessageKind.Information);
                return;
            }

            RecordedSelectedObservableCollection points = dataService.RecordedPoints;
            IList<double> selection;
            IList<int> ticks = points.BeginAsk(out selection);
            string words = AskText.Trim();

            // A question that doesn't continue the thread starts a new one, with what came before marked
            // as earlier.
            bool onThread = ask.Continues(selection, points.Interval);
            if (!onThread)
            {
                // A restart divider is added only if the current thread holds something other than
                // dividers and earlier entries, so repeated restarts do not stack dividers.
                if (askEntries.Any(e => !e.IsRestart && !e.IsEarlier))
                {
                    foreach (AskEntry earlier in askEntries)
                        earlier.IsEarlier = true;
                    askEntries.Add(AskEntry.Restart());
                }
                askEntries.Add(AskEntry.AsItWas(selection, ChooseVersion));
            }

            // An empty scope means no points were picked out, and the question covers the whole
            // take.
            string scope = selection.Count > 0
                ? new AskScope(ticks, selection.Count, points.Interval).Describe(CultureInfo.CurrentCulture)
                : "";

            AskEntry entry = new AskEntry(words, scope, !onThread);
            askEntries.Add(entry);
            RaisePropertyChanged(nameof(HasAskEntries));

            // All of this is set before the await, so the controls freeze and Stop is available
            // for as long as the question runs.
            CancellationTokenSource cancel = new CancellationTokenSource();
            askCancel = cancel;
            askingEntry = entry;
            IsAsking = true;
            AskText = "";
            RaiseEnabled();

            Log.Info($"Ask: \"{words}\" on {(profile != null ? profile.Name : "?")}, {(ticks.Count == 0 ? "the whole take" : ticks.Count + " ticked point(s)")}");

            try
            {
                AskResult result = await ask.Ask(words, selection, ticks, points.Interval, cancel.Token);
                // The screen may have been left during the await. Its points have been reset by
                // then, so the answer is dropped, and the finally block still runs.
                if (closed)
                    return;

                entry.Reply = result.Summary;
                entry.Warnings = result.Warnings;
                entry.CostLine = result.CostLine;
                entry.Details = AssumedOf(result);

                switch (result.Outcome)
                {
                    case AskOutcome.Changed:
                        // Only a change leaves the answer showing, pending Apply or Cancel. Every
                        // other outcome ends the ask, so nothing stays pending.
                        points.ShowAsked(result.Indices, result.Values);
                        // The new entry has no version yet, so it is numbered one past the live
                        // entries that already have one. With two such entries, this becomes
                        // version 3.
                        int version = askEntries.Count(e => !e.IsEarlier && e.HasRequest && e.HasVersion) + 1;
                        entry.SetVersion(points.Select(p => p.Y).ToList(), version, ChooseVersion);
                        entry.State = AskEntryState.Changed;
                        break;
                    case AskOutcome.Answered:
                        points.EndAsk();
                        entry.State = AskEntryState.Answered;
                        break;
                    case AskOutcome.Declined:
                        points.EndAsk();
                        entry.Reply = UIStrings.GenerateDeclined;
                        entry.State = AskEntryState.Declined;
                        break;
                    default:
                        points.EndAsk();
                        entry.State = AskEntryState.NoChange;
                        break;
                }
            }
            catch (OperationCanceledException) when (cancel.IsCancellationRequested)
            {
                // Only a cancellation requested through this screen's own source is treated as a
                // stop. Any other cancellation goes to the general catch and is shown as a
                // failure.
                if (closed)
                    return;

                points.EndAsk();
                entry.State = AskEntryState.Stopped;
                // The question is put back so it can be sent again without retyping.
                AskText = words;
            }
            catch (Exception error)
            {
                if (closed)
                    return;

                points.EndAsk();
                entry.Reply = GenerateErrors.Describe(error, AskChooser.Choice.ModelId);
                entry.State = AskEntryState.Failed;
                AskText = words;
            }
            finally
            {
                // askCancel is cleared before the source is disposed, so AskStop, which checks it
                // for null, can never cancel a disposed source.
                askCancel = null;
                askingEntry = null;
                askStopping = false;
                cancel.Dispose();
                IsAsking = false;

                // Cleanup leaves ending the conversation to this point while a question is
                // running, so End runs once in either case.
                if (closed)
                    ask.End();
                else
                    RaiseEnabled();
            }
        }

        /// <summary>
        /// What the model assumed when its instruction was not plain - shown only then.
        /// </summary>
        private static string AssumedOf(AskResult result)
        {
            if (result.Assumptions.Count == 0)
                return null;

            // One assumption per line under a heading. Two assumptions come out as "Assumed:\n-
            // a\n- b".
            return "Assumed:\n" + string.Join("\n", result.Assumptions.Select(a => "- " + a));
        }

        /// <summary>
        /// Stops waiting for the model.
        /// </summary>
        private void AskStop()
        {
            if (askCancel == null || askStopping)
                return;

            // Set before cancelling, so Stop is disabled at once and a second press or Escape
            // cannot start another stop.
            askStopping = true;
            if (askingEntry != null)
                askingEntry.State = AskEntryState.Stopping;
            AskStopCommand.RaiseCanExecuteChanged();
            Log.Info("Ask: stopping");
            askCancel.Cancel();
        }

        private void AskApply()
        {
            // AskPending changes here, so the grid and every control that depends on it need
            // refreshing.
            dataService.RecordedPoints.AskApply();
            RaiseEnabled();
        }

        private void AskCancel()
        {
            dataService.RecordedPoints.AskCancel();
            RaiseEnabled();
        }

        /// <summary>
        /// Shows the take that entry reached again.
        /// </summary>
        private void ChooseVersion(AskEntry entry)
        {
            RecordedSelectedObservableCollection points = dataService.RecordedPoints;
            // A take can be shown again only if it has as many points as are shown now. Insert,
            // delete or paste may have changed the count since it was reached. RaiseEnabled still
            // runs on refusal so the chips are refreshed.
            if (IsAsking || !AskEnabled || entry.IsEarlier || !entry.HasVersion || entry.Take.Count != points.Count)
            {
                RaiseEnabled();
                return;
            }

            points.ShowAskedTake(entry.Take);
            Log.Info($"Ask: {entry.VersionText} back on {(profile != null ? profile.Name : "?")}'s points");
            RaiseEnabled();
        }

        /// <summary>
        /// Marks which version is shown now and which one the pending change started from, and which
        /// versions can still be chosen.
        /// </summary>
        private void RefreshChips()
        {
            if (askEntries.Count == 0)
                return;

            RecordedSelectedObservableCollection points = dataService.RecordedPoints;
            List<double> shown = points.Select(p => p.Y).ToList();
            IList<double> started = points.AskBase;

            AskEntry arrived = null;
            AskEntry begun = null;
            // If several versions hold the same values, the last one matched is the one marked.
            foreach (AskEntry version in askEntries)
            {
                if (!version.HasVersion || version.IsEarlier)
                    continue;
                if (SameTake(version.Take, shown))
                    arrived = version;
                if (SameTake(version.Take, started))
                    begun = version;
            }

            // Earlier entries are visited too, so any marks they still carry are cleared. They are
            // never chosen as arrived or begun, and they cannot be chosen.
            foreach (AskEntry entry in askEntries)
            {
                if (!entry.HasVersion)
                    continue;
                entry.MarkCurrent(entry == arrived);
                entry.ChipNote = entry == begun ? UIStrings.PointAskApplied : null;
                entry.CanChoose = !IsAsking && !entry.IsEarlier && entry.Take.Count == shown.Count;
            }
        }

        /// <summary>
        /// The takes are compared value for value.
        /// </summary>
        private static bool SameTake(IList<double> a, IList<double> b)
        {
            if (a.Count != b.Count)
                return false;

            for (int i = 0; i < a.Count; i++)
            {
                // Equals is used rather than ==, so two NaN values count as the same.
                if (!a[i].Equals(b[i]))
                    return false;
            }
            return true;
        }

        private void KeyDown(KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                EscapeKey(e, false);
                return;
            }

            bool ctrlKeyDown = Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl);

            // Delete, insert and paste only go with nothing else pending.
            if (!Settled && (e.Key == Key.Delete || e.Key == Key.Insert || (e.Key == Key.V && ctrlKeyDown)))
            {
                RecordedSelectedObservableCollection.PlayErrorSound();
                e.Handled = true;
                return;
            }

            switch (e.Key)
            {
                case Key.Delete:
                    DeletePoints();
                    e.Handled = true;
                    break;
                case Key.Insert:
                    InsertPoints();
                    e.Handled = true;
                    break;
                case Key.C:
                    if (ctrlKeyDown)
                    {
                        dataService.RecordedPoints.Copy();
                        e.Handled = true;
                    }
                    break;
                case Key.V:
                    if (ctrlKeyDown)
                    {
                        PastePoints();
                        e.Handled = true;
                    }
                    break;
            }
        }

        private void DeletePoints()
        {
            dataService.RecordedPoints.Delete();
            RaiseEnabled(); // Deleting removes selected points, which can change what's applicable.
        }

        /// <summary>
        /// Clears the selection, when nothing is pending.
        /// </summary>
        private void ClearSelection()
        {
            // Checked again because this also runs from empty-area clicks and Escape, not just
            // from the command.
            if (!CanClearSelection)
                return;

            dataService.RecordedPoints.ClearSelection();
            RaiseEnabled();
        }

        private void Chart_EmptyAreaClicked(object sender, EventArgs e)
        {
            ClearSelection();
        }

        /// <summary>
        /// Handles the keys when the grid has the keyboard focus, since then the grid swallows them before
        /// the chart sees them, so the chart‑level handling does not run.
        /// </summary>
        private void GridPreviewKeyDown(KeyEventArgs e)
        {
            if (e == null)
                return;

            // Whether the focused field was being typed into decides what Escape does.
            if (e.Key == Key.Escape)
            {
                EscapeKey(e, LivePointEdit.TypedInto(Keyboard.FocusedElement as DependencyObject));
                return;
            }

            if (!PointEditorKeys.Takes(e.Key, Keyboard.Modifiers, e.OriginalSource is TextBox))
                return;

            KeyDown(e);
        }

        private void EscapeKey(KeyEventArgs e, bool typedIntoRow)
        {
            // A running question is stopped here, and nothing else happens with the key.
            if (IsAsking)
            {
                AskStop();
                e.Handled = true;
                return;
            }

            EscapeOutcome outcome = ClearSelectionRule.Escape(HasSelection, Settled,
                Keyboard.Modifiers, e.IsRepeat, Mouse.LeftButton == MouseButtonState.Pressed, typedIntoRow);

            // Any other outcome leaves the key unhandled, so it carries on to other handlers.
            switch (outcome)
            {
                case EscapeOutcome.Refuse:
                    RecordedSelectedObservableCollection.PlayErrorSound();
                    e.Handled = true;
                    break;
                case EscapeOutcome.Clear:
                    ClearSelection();
                    e.Handled = true;
                    break;
            }
        }

        private void InsertPoints()
        {
            dataService.RecordedPoints.Insert();
            RaiseEnabled(); // Inserting adds points, which can change what's applicable.
        }

        private void PastePoints()
        {
            dataService.RecordedPoints.Paste();
            RaiseEnabled(); // Pasting adds points, which can change what's applicable.
        }

        private void Chart_KeyDown(object sender, KeyEventArgs e)
        {
            KeyDown(e);
        }

        /// <summary>
        /// Handles the grid selection changing, which keeps the table selection and the chart selections in
        /// step.
        /// </summary>
        private void SelectionChanged(SelectionChangedEventArgs e)
        {
            // The selection buttons enable and disable with the selection, whichever part of the screen it
            // was made from.
            RaiseEnabled();

            // While the chart selection is being echoed into the grid, those echoed selections come back
            // through here, and must not be echoed again.
            if (dataService.RecordedPoints.IsRefreshing)
                return;

            // Nor a grid selection that came from the model.
            if (dataService.RecordedPoints.SelectionFromModel)
                return;

            // Not while a gain is being previewed.
            if (FilterGain != 0 || e == null)
                return;

            // Added and removed items go in as one list.
            List<DataGridPoint> points = new List<DataGridPoint>();
            foreach (DataGridPoint point in e.AddedItems.OfType<DataGridPoint>())
                points.Add(point);
            foreach (DataGridPoint point in e.RemovedItems.OfType<DataGridPoint>())
                points.Add(point);

            createChartManager.ChangeRecordedSelection(points);
        }

        public RelayCommand RecordedPointDeleteCommand => recordedPointDeleteCommand
            ?? (recordedPointDeleteCommand = new RelayCommand(DeletePoints,
                () => dataService.RecordedPoints != null && dataService.RecordedPoints.HasSelection && Settled));

        public RelayCommand RecordedPointInsertCommand => recordedPointInsertCommand
            ?? (recordedPointInsertCommand = new RelayCommand(InsertPoints,
                () => dataService.RecordedPoints != null && dataService.RecordedPoints.HasInsertTarget && Settled));

        /// <summary>
        /// Copy does not need Settled, because it leaves the points as they are.
        /// </summary>
        public RelayCommand RecordedPointCopyCommand => recordedPointCopyCommand
            ?? (recordedPointCopyCommand = new RelayCommand(dataService.RecordedPoints.Copy,
                () => dataService.RecordedPoints != null && dataService.RecordedPoints.HasSelection));

        public RelayCommand RecordedPointPasteCommand => recordedPointPasteCommand
            ?? (recordedPointPasteCommand = new RelayCommand(PastePoints,
                () => dataService.RecordedPoints != null && dataService.RecordedPoints.HasInsertTarget && Settled));

        private void ChartContextMenu_Opened(object sender, RoutedEventArgs e)
        {
            if (dataService.RecordedPoints == null || dataService.RecordedPoints.Count == 0)
                return;

            foreach (MenuItem item in (sender as ContextMenu).Items)
            {
                // Compared by prefix because after the first opening the header carries the range
                // after the label, for example "Insert: ...".
                if (Equals(UIStrings.RecordEditInsert, item.Header.ToString().Substring(0, UIStrings.RecordEditInsert.Length)))
                {
                    item.Header = $"{UIStrings.RecordEditInsert}: {dataService.RecordedPoints.GetRange()}";
                }
            }
        }

        public override void Cleanup()
        {
            // Set first so that a question still being awaited drops its answer when it returns.
            closed = true;

            // A question still running ends the conversation once it returns; otherwise it ends here.
            if (askCancel != null)
                askCancel.Cancel();
            else if (ask != null)
                ask.End();

            if (createChartManager != null)
            {
                // Runs after the ask has been cancelled, so no answer is laid onto the points once
                // they are cleared.
                dataService.RecordedPoints.Reset();
                dataService.RecordedPoints.Clear();
                createChartManager.CreateChart.Chart.ContextMenu.Opened -= ChartContextMenu_Opened;

                if (insertMenuItem != null)
                {
                    createChartManager.CreateChart.Chart.ContextMenu.Items.Remove(insertMenuItem);
                    insertMenuItem = null;
                }

                if (deleteMenuItem != null)
                {
                    createChartManager.CreateChart.Chart.ContextMenu.Items.Remove(deleteMenuItem);
                    deleteMenuItem = null;
                }

                createChartManager.CreateChart.Chart.KeyDown -= Chart_KeyDown;
            }

            if (clearClickChart != null)
            {
                clearClickChart.EmptyAreaClicked -= Chart_EmptyAreaClicked;
                clearClickChart = null;
            }

            // Runs last, after the handlers on the chart are detached.
            base.Cleanup();
        }

        private RelayCommand recordedPointDeleteCommand;
        private RelayCommand recordedPointInsertCommand;
        private RelayCommand recordedPointCopyCommand;
        private RelayCommand recordedPointPasteCommand;
        private MenuItem deleteMenuItem;
        private MenuItem insertMenuItem;

        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(RecordEditViewModel));

        /// <summary>
        /// The question the screen is running, while one is running - what stopping it acts on.
        /// </summary>
        private System.Threading.CancellationTokenSource askCancel;

        /// <summary>
        /// The entry being answered - so stopping it can be marked as being stopped before the model
        /// has noticed.
        /// </summary>
        private AskEntry askingEntry;

        /// <summary>
        /// The conversation with the model, or null when this screen offers none.
        /// </summary>
        private readonly PointAsk ask;

        /// <summary>
        /// The screen has been left, so an answer that arrives after that is dropped rather than applied to
        /// points that are no longer anyone’s.
        /// </summary>
        private bool closed;
    }
}
