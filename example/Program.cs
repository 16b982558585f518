/**
* A caller's part: takes one captured IPv4 packet as hex bytes (45-00-00-2C-...), decodes it
* with PacketArrivedEventArgs and prints each property.
*/

using System;

namespace MyXP.Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            // Arguments are joined before dashes are dropped, so the hex may arrive as one
            // argument or split over several. An odd digit count or a non-hex character makes
            // Convert.FromHexString throw a FormatException before anything prints.
            byte[] packet = Convert.FromHexString(string.Concat(args).Replace("-", ""));
            PacketArrivedEventArgs e = new PacketArrivedEventArgs();
            // SetArgs fills the properties read below. Without this call, every line would print
            // the new instance's initial values.
            e.SetArgs(packet);
            Console.WriteLine("IPHeaderLength: " + e.IPHeaderLength);
            Console.WriteLine("IPHeaderContent: " + e.IPHeaderContent);
            Console.WriteLine("IPVersion: " + e.IPVersion);
            Console.WriteLine("Protocol: " + e.Protocol);
            Console.WriteLine("OriginationIPAddress: " + e.OriginationIPAddress);
            Console.WriteLine("DestinationIPAddress: " + e.DestinationIPAddress);
            Console.WriteLine("TCPHeaderLength: " + e.TCPHeaderLength);
            Console.WriteLine("TCPHeaderContent: " + e.TCPHeaderContent);
            Console.WriteLine("OriginationPort: " + e.OriginationPort);
            Console.WriteLine("DestinationPort: " + e.DestinationPort);
            Console.WriteLine("PackageLength: " + e.PackageLength);
            Console.WriteLine("MessageLength: " + e.MessageLength);
            Console.WriteLine("MessageContent: " + e.MessageContent);
        }
    }
}
