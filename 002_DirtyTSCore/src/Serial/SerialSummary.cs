using System.IO.Ports;
using DirtyTS.Core.Model;

namespace DirtyTS.Core.Serial;

/// <summary>A serial line's settings in one short line, the way they are usually written.</summary>
public static class SerialSummary
{
    /// <summary>
    /// Port, baud rate and frame, e.g. "COM3 9600 8N1" or "COM1 115200 7E2 RTS/CTS": data bits,
    /// parity letter (N, O, E, M, S), stop bits (1, 1.5, 2), then the handshake when there is one.
    /// A blank port name is left out.
    /// </summary>
    public static string Format(SerialOptions s)
    {
        char parity = s.Parity switch
        {
            Parity.Odd => 'O',
            Parity.Even => 'E',
            Parity.Mark => 'M',
            Parity.Space => 'S',
            _ => 'N',
        };
        string stop = s.StopBits switch
        {
            StopBits.OnePointFive => "1.5",
            StopBits.Two => "2",
            StopBits.None => "0",
            _ => "1",
        };
        string? handshake = s.Handshake switch
        {
            Handshake.RequestToSend => "RTS/CTS",
            Handshake.XOnXOff => "XON/XOFF",
            Handshake.RequestToSendXOnXOff => "RTS/CTS+XON/XOFF",
            _ => null,
        };
        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(s.PortName)) parts.Add(s.PortName.Trim());
        parts.Add(s.BaudRate.ToString(System.Globalization.CultureInfo.InvariantCulture));
        parts.Add($"{s.DataBits}{parity}{stop}");
        if (handshake is not null) parts.Add(handshake);
        return string.Join(" ", parts);
    }
}
