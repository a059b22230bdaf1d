/*
 * Defines the callback shape: a sender plus the service message argument object.
 */
namespace AxMSTSCLib
{
	public delegate void IMsTscAxEvents_OnServiceMessageRecievedEventHandler(
		object sender, IMsTscAxEvents_OnServiceMessageRecievedEvent e);
}
