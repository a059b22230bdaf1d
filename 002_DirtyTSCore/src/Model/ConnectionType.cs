/*
 * Gives each of the four connection types a fixed number.
 */
namespace DirtyTS.Core.Model
{
    public enum ConnectionType
    {
        Ssh = 0,
        Rdp = 1,
        Serial = 2,
        Local = 3
    }
}
