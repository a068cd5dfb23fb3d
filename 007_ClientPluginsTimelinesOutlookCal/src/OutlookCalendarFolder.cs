/*
 * Holds a calendar's display name and identifier as plain settable strings, with no checks on
 * either value.
 */
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Timelines;

namespace ClientPlugins.Timelines.OutlookCalendar
{
  public class OutlookCalendarFolder
  {
    private string _name;
    public string Name
    {
      get
      {
        return _name;
      }
      set
      {
        _name = value;
      }
    }

    private string _id;
    public string Id
    {
      get
      {
        return _id;
      }
      set
      {
        _id = value;
      }
    }
  }
}
