/*
 * Holds one service message string in a public field, set only through the constructor.
 */
namespace AxMSTSCLib
{
	public class IMsTscAxEvents_OnServiceMessageRecievedEvent
	{
		public string serviceMessage;

		public IMsTscAxEvents_OnServiceMessageRecievedEvent(string serviceMessage)
		{
			this.serviceMessage = serviceMessage;
		}
	}
}
