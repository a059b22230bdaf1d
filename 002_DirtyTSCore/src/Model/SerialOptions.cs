/*
 * Serial line settings, which default to 9600 baud, 8 data bits, one stop bit, no parity and no
 * handshake.
 */
using System.IO.Ports;

namespace DirtyTS.Core.Model;

public sealed class SerialOptions
{
    public string PortName { get; set; } = "";
    public int BaudRate { get; set; } = 9600;
    public int DataBits { get; set; } = 8;
    public StopBits StopBits { get; set; } = StopBits.One;
    public Parity Parity { get; set; } = Parity.None;
    public Handshake Handshake { get; set; } = Handshake.None;
}
