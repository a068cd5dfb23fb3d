/*
 * Bindable wizard row that pairs a calendar folder with its checked state. Each setter ignores an
 * unchanged value and otherwise raises PropertyChanged with the property's name.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using ClientPlugins.Timelines.OutlookCalendar;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard;

public class OutlookCalendarModelItem : INotifyPropertyChanged
{
	private bool _isChecked;
	private OutlookCalendarFolder? _outlookCalendarFolder;

	public bool IsChecked
	{
		get => _isChecked;
		set
		{
			if (_isChecked == value) return;
			_isChecked = value;
			OnPropertyChanged(nameof(IsChecked));
		}
	}

	public OutlookCalendarFolder? OutlookCalendarFolder
	{
		get => _outlookCalendarFolder;
		set
		{
			if (_outlookCalendarFolder == value) return;
			_outlookCalendarFolder = value;
			OnPropertyChanged(nameof(OutlookCalendarFolder));
		}
	}

	protected void OnPropertyChanged(string propertyName)
	{
		PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
	}

	/// <summary>
	/// Starts as an empty delegate so OnPropertyChanged can invoke it without a null check when
	/// nothing has subscribed.
	/// </summary>
	public event PropertyChangedEventHandler PropertyChanged = delegate { };
}
