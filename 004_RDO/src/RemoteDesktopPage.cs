/*
 * Hosts one remote desktop session as a navigator page. The constructor fills the page with a
 * RemoteDesktopControl, reuses that control's context menu, and subscribes to its status and
 * command events. Status changes swap the tab icon, and a command request disposes the page.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using RDO.Data.Types;

using ComponentFactory.Krypton.Navigator;


internal sealed class RemoteDesktopPage : KryptonPage {
	private RemoteDesktopControl RDP;

	public RemoteDesktopPage(RemoteDesktop remoteDesktop, IdCardsNode idCards) {
		RDP = new RemoteDesktopControl(remoteDesktop, idCards);
		Text = remoteDesktop.Text.ToString();
		ImageSmall = ImageResources.ke();
		RDP.Dock = DockStyle.Fill;
		RDP.Enabled = true;
		RDP.Location = new Point(0, 0);
		RDP.AddStatusChanged(MRDP_OnStateChanged);
		RDP.AddCommandRequested(MRDP_OnClosed);
		ContextMenuStrip = RDP.contextMenu;
		Controls.Add(RDP);
	}

    private void MRDP_OnClosed(object sender, EventArgs e)
    {
		// Any command request from the control disposes the whole page together with its hosted
		// control.
		Dispose();
	}

    private void MRDP_OnStateChanged(object sender, RemoteDesktopControl.IconStyle e) {
		switch(e) {
			case RemoteDesktopControl.IconStyle.Connecting: {
				ImageSmall = ImageResources.ke();
				return;
			}
			case RemoteDesktopControl.IconStyle.Connected: {
				ImageSmall = ImageResources.kb();
				return;
			}
			case RemoteDesktopControl.IconStyle.Error: {
				ImageSmall = ImageResources.kg();
				return;
			}
			case RemoteDesktopControl.IconStyle.Disconnected: {
				ImageSmall = ImageResources.ka();
				return;
			}
		}
		// Values other than the four listed states fall back to the connecting icon.
		ImageSmall = ImageResources.ke();
	}
}
