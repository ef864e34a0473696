/*
 * Wraps an Update as a WPF-bindable list item. The constructor copies the update's fields and
 * derives a completion state, first from Result and then from PostponeStatus, so postponement
 * overrides the result. It also preselects pending items according to SharedCommon.InstallLevel.
 * The properties build localized labels through Translations and raise PropertyChanged for the
 * state that the UI changes. The static comparers SortByImportance and SortByDate order lists of
 * items, and ImportanceToStringConverter maps importance to fixed English words for binding.
 */
using System;
using System.Globalization;
using System.ComponentModel;
using System.Windows.Data;
using MitaLia.Localization;


namespace MitaLia
{
	class UpdateItemVM : INotifyPropertyChanged
	{
		public UpdateItemVM(Update update)
		{
			_update = update;
			_title = update.Symptom;
			_description = update.AdditionalInfo;
			_spNumber = update.SPName;
			_spVersion = update.SPVersion;
			_spSize = update.SPSize;
			_actionItemType = update.ActionType;
			_actionItemImportance = update.ActionImportance;
			_isApplicable = update.IsApplicable;
			_updateResult = update.Result;
			_detectedDate = update.DetectedDate;
			_changeDate = update.StatusChangeDate;

			// Results not listed here, such as None, leave completion null, which keeps
			// EnableSelect true.
			switch (_update.Result)
			{
				case IssueResult.Cancel:
					_actionItemCompletion = ActionCompletion.Cancelled;
					break;
				case IssueResult.SuccessNoReboot:
				case IssueResult.SuccessReboot:
					_actionItemCompletion = ActionCompletion.Completed;
					break;
				case IssueResult.FailDownload:
				case IssueResult.FailSignatureCode:
				case IssueResult.StoppedInstall:
				case IssueResult.FailInvalidDetailFile:
				case IssueResult.FailTimeout:
				case IssueResult.FailInstall:
				case IssueResult.FailUnknownReturnCode:
				case IssueResult.FailInvalidSilentCommand:
					_actionItemCompletion = ActionCompletion.Failed;
					break;
				case IssueResult.Skipped:
					_actionItemCompletion = ActionCompletion.Skipped;
					// A skipped update also becomes not applicable, which makes the IsSelected
					// getter report false.
					_isApplicable = false;
					break;
			}
			// Runs after the Result mapping, so it overrides it: Result FailDownload together with
			// PostponeStatus Postpone1Week ends as Postponed.
			switch (_update.PostponeStatus)
			{
				case IssueResult.Postpone1Day:
				case IssueResult.Postpone1Week:
				case IssueResult.Postpone1Month:
					_actionItemCompletion = ActionCompletion.Postponed;
					break;
				case IssueResult.PostponeNever:
					_actionItemCompletion = ActionCompletion.Deleted;
					break;
			}
			// Only items with no result, no postponement and CanBeDetected are preselected. Level
			// "2" selects Critical only; level "3" selects Critical or Recommended; any other
			// level selects nothing.
			if (_update.Result == IssueResult.None && _update.PostponeStatus == IssueResult.None && _update.CanBeDetected)
			{
				if (SharedCommon.InstallLevel == "2" && update.ActionImportance == ActionImportanceEnum.Critical)
				{
					_isSelected = true;
				}
				if (SharedCommon.InstallLevel == "3")
				{
					if (update.ActionImportance == ActionImportanceEnum.Critical || update.ActionImportance == ActionImportanceEnum.Recommended)
					{
						_isSelected = true;
					}
				}
			}
		}

		public Update Update
		{
			get
			{
				return this._update;
			}
		}

		public string Title
		{
			get
			{
				return _title;
			}
			set
			{
				_title = value;
			}
		}

		public string Description
		{
			get
			{
				return _description;
			}
			set
			{
				_description = value;
			}
		}

		public string SPNumberMessage
		{
			get { return Translations.Instance.GetTranslationFromKey("UPD_Softpaq_number"); }
		}

		public string SPNumber
		{
			get
			{
				// Shown only when it starts with "sp" in any case: "SP12345" is returned, while
				// "12345" yields an empty string.
				if (!string.IsNullOrEmpty(_spNumber) && _spNumber.StartsWith("sp", StringComparison.InvariantCultureIgnoreCase))
				{
					return _spNumber;
				}
				return string.Empty;
			}
			set
			{
				_spNumber = value;
			}
		}

		public string SPVersionMessage
		{
			get { return Translations.Instance.GetTranslationFromKey("UPD_Version"); }
		}

		public string SPVersion
		{
			get
			{
				return _spVersion;
			}
			set
			{
				_spVersion = value;
			}
		}

		public string SPSizeMessage
		{
			get
			{
				// Uses the same empty-or-"0" test as SPSize, so the label and the value disappear
				// together.
				if (string.IsNullOrEmpty(_spSize) || _spSize == "0")
				{
					return string.Empty;
				}
				return Translations.Instance.GetTranslationFromKey("UPD_Size");
			}
		}

		public string SPSize
		{
			get
			{
				if (string.IsNullOrEmpty(_spSize) || _spSize == "0")
				{
					return string.Empty;
				}
				else
				{
					return FormatUtil.ConvertSize(this._spSize, null, "{@Z}", CultureInfo.CurrentUICulture).ToString();
				}
			}
		}

		public string SPSizeRaw
		{
			get
			{
				// Returns the stored value unformatted, including "0".
				return _spSize;
			}
		}

		public string DownloadInstallTooltip
		{
			get
			{
				return Translations.Instance.GetTranslationFromKey("POP_InstallNow");
			}
		}

		public bool EnableSelect
		{
			get
			{
				// Items with any completion state (completed, failed, postponed, and so on) cannot
				// be selected.
				return !_actionItemCompletion.HasValue;
			}
		}

		public bool IsSelected
		{
			get
			{
				// The getter clears the stored selection without raising PropertyChanged, so
				// setting IsApplicable back to true does not restore an earlier selection.
				if (!this.IsApplicable)
					_isSelected = false;

				return _isSelected;
			}
			set
			{
				this._isSelected = value;
				this.OnPropertyChanged("IsSelected");
			}
		}

		public string ExpanderTooltip
		{
			get
			{
				return this._expanderTooltip;
			}
			set
			{
				this._expanderTooltip = value;
				this.OnPropertyChanged("ExpanderTooltip");
			}
		}

		public bool IsExpanded
		{
			get
			{
				return _isExpanded;
			}
			set
			{
				this._isExpanded = value;
				if (!_isExpanded)
				{
					this.ExpanderTooltip = Translations.Instance.GetTranslationFromKey("GLB_ClickToExpand");
				}
				else
				{
					this.ExpanderTooltip = Translations.Instance.GetTranslationFromKey("GLB_ClickToHide");
				}

				// Applied after the expand or hide text, so not-applicable items always show this
				// tooltip; each assignment raises an ExpanderTooltip change.
				if (!IsApplicable)
				{
					this.ExpanderTooltip = Translations.Instance.GetTranslationFromKey("UPD_Update_Not_Available");
				}

				this.OnPropertyChanged("IsExpanded");
			}
		}

		public ActionTypeEnum? ActionItemType
		{
			get
			{
				return this._actionItemType;
			}
			set
			{
				// This and the following setters skip notification when the value is unchanged.
				if (value == this._actionItemType)
					return;

				this._actionItemType = value;
				this.OnPropertyChanged("ActionItemType");
			}
		}

		public ActionImportanceEnum? ActionItemImportance
		{
			get
			{
				return _actionItemImportance;
			}
			set
			{
				if (value == this._actionItemImportance)
					return;

				this._actionItemImportance = value;
				this.OnPropertyChanged("ActionItemImportance");
			}
		}

		public ActionCompletion? ActionItemCompletion
		{
			get
			{
				return _actionItemCompletion;
			}
			set
			{
				if (value == this._actionItemCompletion)
					return;

				this._actionItemCompletion = value;
				this.OnPropertyChanged("ActionItemCompletion");
			}
		}

		public bool IsApplicable
		{
			get
			{
				return this._isApplicable;
			}
			set
			{
				// Notifies only IsApplicable, even though IsSelected's value depends on it.
				_isApplicable = value;
				this.OnPropertyChanged("IsApplicable");
			}
		}

		public string ImportanceTooptip
		{
			get
			{
				return _importanceTooltip;
			}
			set
			{
				if (value == this._importanceTooltip)
					return;

				// Raises no PropertyChanged, so bound views do not see updates.
				this._importanceTooltip = value;
			}
		}

		public string Date
		{
			get
			{
				// Only the empty result is cached; a computed label is rebuilt on every read
				// because it is never stored in _date.
				if (string.IsNullOrEmpty(_date))
				{
					// Uses the update's Result, not PostponeStatus, so the postpone cases apply
					// only when Result itself holds a postpone value. For Postpone1Week, the label
					// reads "postponed until" the local change date plus 7 days.
					if (_changeDate.HasValue && _updateResult != IssueResult.None)
					{
						DateTime newdate = _changeDate.Value.ToLocalTime();
						string text = "";
						switch (_updateResult)
						{
							case IssueResult.PostponeNever:
								text = Translations.Instance.GetTranslationFromKey("UPD_Deleted_on");
								break;
							case IssueResult.Postpone1Day:
								newdate = newdate.AddDays(1);
								text = Translations.Instance.GetTranslationFromKey("UPD_Postponed_until");
								break;
							case IssueResult.Postpone1Month:
								newdate = newdate.AddMonths(1);
								text = Translations.Instance.GetTranslationFromKey("UPD_Postponed_until");
								break;
							case IssueResult.Postpone1Week:
								newdate = newdate.AddDays(7);
								text = Translations.Instance.GetTranslationFromKey("UPD_Postponed_until");
								break;
							case IssueResult.SuccessNoReboot:
							case IssueResult.SuccessReboot:
								// Update and PrinterDriver items say "installed on"; other action
								// types say "read on".
								if (ActionItemType == ActionTypeEnum.Update || ActionItemType == ActionTypeEnum.PrinterDriver)
								{
									text = Translations.Instance.GetTranslationFromKey("UPD_Installed_on");
								}
								else
								{
									text = Translations.Instance.GetTranslationFromKey("UPD_Read_on");
								}

								break;
							case IssueResult.FailDownload:
							case IssueResult.FailSignatureCode:
							case IssueResult.FailInvalidDetailFile:
							case IssueResult.FailTimeout:
							case IssueResult.FailInstall:
							case IssueResult.FailInvalidSilentCommand:
								text = Translations.Instance.GetTranslationFromKey("UPD_Failed_on");
								break;
							case IssueResult.FailUnknownReturnCode:
								text = Translations.Instance.GetTranslationFromKey("UPD_Unkown_installation");
								break;
							case IssueResult.StoppedInstall:
							case IssueResult.Skipped:
								text = Translations.Instance.GetTranslationFromKey("UPD_Skipped_on");
								break;
							case IssueResult.Cancel:
								text = Translations.Instance.GetTranslationFromKey("UPD_Cancelled_installation");
								break;
						}
						return text + " " + FormatUtil.GetLocalizedDate(newdate, true, false) ?? Translations.Instance.GetTranslationFromKey("STATUS_UNKNOWN");
					}

					_date = string.Empty;
				}

				return _date;
			}
			set
			{
				_date = value;
			}
		}

		/// <summary>
		/// Uses the status change date and falls back to the detected date. If both are null the
		/// cast throws and DateTime.MaxValue is returned, so such rows sort as newest.
		/// </summary>
		public DateTime DateForSort
		{
			get
			{
				try
				{
					if (!_changeDate.HasValue)
					{
						return (DateTime)_detectedDate;
					}
					return _changeDate.Value;
				}
				catch
				{
					return DateTime.MaxValue;
				}
			}
		}

		public event PropertyChangedEventHandler PropertyChanged;
		private void OnPropertyChanged(string propertyName)
		{
			// Copying the handler to a local means a concurrent unsubscribe between the null check
			// and the call cannot null it.
			PropertyChangedEventHandler handler = this.PropertyChanged;
			if (handler != null)
				handler(this, new PropertyChangedEventArgs(propertyName));
		}

		/// <summary>
		/// Orders Critical before Recommended before Optional and breaks ties with a
		/// culture-sensitive title comparison; for example, x Recommended and y Optional gives -1.
		/// When x has no importance, or y's importance is null, it falls through to -1.
		/// </summary>
		static public int SortByImportance(UpdateItemVM x, UpdateItemVM y)
		{
			if (x.ActionItemImportance != null)
			{
				switch ((ActionImportanceEnum)x.ActionItemImportance)
				{
					case ActionImportanceEnum.Critical:
						switch (y.ActionItemImportance)
						{
							case ActionImportanceEnum.Critical:
								return String.Compare(x.Title, y.Title);
							case ActionImportanceEnum.Optional:
								return -1;
							case ActionImportanceEnum.Recommended:
								return -1;
						}
						break;
					case ActionImportanceEnum.Recommended:
						switch (y.ActionItemImportance)
						{
							case ActionImportanceEnum.Critical:
								return 1;
							case ActionImportanceEnum.Optional:
								return -1;
							case ActionImportanceEnum.Recommended:
								return String.Compare(x.Title, y.Title);
						}
						break;
					case ActionImportanceEnum.Optional:
						switch (y.ActionItemImportance)
						{
							case ActionImportanceEnum.Critical:
								return 1;
							case ActionImportanceEnum.Optional:
								return String.Compare(x.Title, y.Title);
							case ActionImportanceEnum.Recommended:
								return 1;
						}
						break;
				}
			}
			return -1;
		}

		/// <summary>
		/// Compares y to x, so dates sort newest first, with equal dates ordered by title; rows
		/// whose DateForSort is MaxValue come first.
		/// </summary>
		static public int SortByDate(UpdateItemVM x, UpdateItemVM y)
		{
			DateTime dateOfXitem = x.DateForSort;
			DateTime dateOfYitem = y.DateForSort;
			if (dateOfYitem.CompareTo(dateOfXitem) == 0)
			{
				return String.Compare(x.Title, y.Title);
			}
			else
			{
				return dateOfYitem.CompareTo(dateOfXitem);
			}
		}



		private ActionTypeEnum? _actionItemType;
		private ActionImportanceEnum? _actionItemImportance;
		private ActionCompletion? _actionItemCompletion;
		private bool _isApplicable = true;
		/// <summary>
		/// Holds the update's Result, which is what Date's label is chosen from.
		/// </summary>
		private IssueResult _updateResult;
		/// <summary>
		/// Caches the Date label; it stays null until Date finds nothing to show or a caller sets
		/// it.
		/// </summary>
		private string _date;
		private string _importanceTooltip;
		private int _progress;
		private bool _isSelected;
		private string _expanderTooltip;
		private bool _isExpanded;
		private string _downloadInstallTooltip;
		private string _title;
		private string _description;
		private string _spNumber;
		private string _spVersion;
		private string _spSize;
		private DateTime? _detectedDate;
		private DateTime? _changeDate;
		private Update _update;
	}

	/// <summary>
	/// Outputs fixed English words rather than translations; an unlisted enum value yields an empty
	/// string.
	/// </summary>
	public class ImportanceToStringConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			string output = "";
			if (value == null)
				return "";
			ActionImportanceEnum importanceEnum = (ActionImportanceEnum)value;

			switch (importanceEnum)
			{
				case ActionImportanceEnum.Critical:
					output = "Critical";
					break;
				case ActionImportanceEnum.Recommended:
					output = "Recommended";
					break;
				case ActionImportanceEnum.Optional:
					output = "Optional";
					break;
			}

			return output;
		}

		/// <summary>
		/// Returns an empty string for every input.
		/// </summary>
		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			return "";
		}
	}
}
