using System.ComponentModel;

namespace ClientPlugins.Timelines.GoogleCalendar
{
	/// <summary>A calendar in the wizard's list, checked when the timeline shows it.</summary>
	public class GoogleCalendarListItem : INotifyPropertyChanged
	{
		private bool isChecked;

		public string Id { get; set; }

		public string Name { get; set; }

		public int Color { get; set; }

		public bool IsChecked
		{
			get => isChecked;
			set
			{
				if (isChecked == value) return;
				isChecked = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChecked)));
			}
		}

		public event PropertyChangedEventHandler PropertyChanged;
	}
}
