/*
 * Builds IPv4 packets byte by byte and checks what PacketArrivedEventArgs.SetArgs leaves in its
 * properties. Packet supplies every buffer, Decoded wraps construction plus one SetArgs call, and
 * Fields snapshots all thirteen properties. Several tests decode a full TCP packet first and then
 * call SetArgs again on the same instance, to see which properties a second buffer overwrites and
 * which keep their earlier values.
 */
using System;
using System.Linq;
using Xunit;

namespace MyXP.Tests
{
    public class PacketArrivedEventArgsTests
    {
        // 49153 -> 443, data offset 6 (a 24-byte header with the MSS option), then two data bytes.
        private static readonly byte[] m_TcpSegment =
        {
            0xC0, 0x01, 0x01, 0xBB, 0, 0, 0, 1, 0, 0, 0, 0, 0x60, 0x18, 0xFA, 0xF0,
            0, 0, 0, 0, 0x02, 0x04, 0x05, 0xB4, 0x68, 0x69
        };

        // An IPv4 packet from 192.168.1.10 to 203.0.113.5; the header is headerLength bytes, options zeroed.
        private static byte[] Packet(byte protocol, byte[] payload, int headerLength = 20)
        {
            // Total length is big-endian in bytes 2 and 3. A 20-byte header plus the 26-byte
            // segment gives 46, stored as 0x00 and 0x2E.
            int total = headerLength + payload.Length;
            byte[] header = new byte[headerLength];
            // The high nibble is version 4 and the low nibble counts 32-bit words, so 20 gives
            // 0x45 and 24 gives 0x46. A length that isn't a multiple of 4 loses its remainder in
            // the division.
            header[0] = (byte)(0x40 | headerLength / 4);
            header[2] = (byte)(total >> 8);
            header[3] = (byte)total;
            header[9] = protocol;
            // Bytes 12 to 15 hold the source address and 16 to 19 the destination.
            new byte[] { 192, 168, 1, 10, 203, 0, 113, 5 }.CopyTo(header, 12);
            return header.Concat(payload).ToArray();
        }

        /// <summary>
        /// Gives dash-separated uppercase pairs such as 45-00, the form the content properties are
        /// compared against. A count of 0 gives an empty string.
        /// </summary>
        private static string Hex(byte[] bytes, int start, int count)
        {
            return BitConverter.ToString(bytes, start, count);
        }

        private static PacketArrivedEventArgs Decoded(byte[] packet)
        {
            PacketArrivedEventArgs args = new PacketArrivedEventArgs();
            args.SetArgs(packet);
            return args;
        }

        /// <summary>
        /// Order matters, because Assert.Equal compares the two arrays element by element and boxed
        /// numbers compare by value.
        /// </summary>
        private static object[] Fields(PacketArrivedEventArgs args)
        {
            return new object[]
            {
                args.IPHeaderLength, args.IPHeaderContent, args.IPVersion, args.Protocol,
                args.OriginationIPAddress, args.DestinationIPAddress, args.TCPHeaderLength,
                args.TCPHeaderContent, args.OriginationPort, args.DestinationPort,
                args.PackageLength, args.MessageLength, args.MessageContent
            };
        }

        [Fact]
        public void DecodesTheIPLayer()
        {
            byte[] packet = Packet(6, m_TcpSegment);
            PacketArrivedEventArgs args = Decoded(packet);

            Assert.Equal(46, args.PackageLength);
            Assert.Equal(20, args.IPHeaderLength);
            Assert.Equal(Hex(packet, 0, 20), args.IPHeaderContent);
            Assert.Equal("4", args.IPVersion);
            Assert.Equal("TCP", args.Protocol);
            Assert.Equal("192.168.1.10", args.OriginationIPAddress);
            Assert.Equal("203.0.113.5", args.DestinationIPAddress);
            // 26 is the total length 46 minus the 20-byte IP header, so the message includes the
            // TCP header as well as the two data bytes.
            Assert.Equal(26, args.MessageLength);
            Assert.Equal(Hex(packet, 20, 26), args.MessageContent);
        }

        [Fact]
        public void DecodesTheTcpHeaderAndPorts()
        {
            byte[] packet = Packet(6, m_TcpSegment);
            PacketArrivedEventArgs args = Decoded(packet);

            Assert.Equal(24, args.TCPHeaderLength);
            Assert.Equal(Hex(packet, 20, 24), args.TCPHeaderContent);
            Assert.Equal("49153", args.OriginationPort);
            Assert.Equal("443", args.DestinationPort);
        }

        public static TheoryData<byte[]> UntrustedBuffers()
        {
            byte[] good = Packet(6, m_TcpSegment);
            byte[] lowHeader = Packet(6, m_TcpSegment);
            // 0x44 declares a 16-byte header, below the 20-byte IPv4 minimum.
            lowHeader[0] = 0x44;
            byte[] highHeader = Packet(6, new byte[0]);
            // 0x46 declares a 24-byte header on a packet that has only 20 bytes.
            highHeader[0] = 0x46;
            // Null, three bytes, and a buffer one byte short of its 46-byte total length complete
            // the cases.
            return new TheoryData<byte[]>
            {
                null,
                good.Take(3).ToArray(),
                good.Take(good.Length - 1).ToArray(),
                lowHeader,
                highHeader
            };
        }

        [Theory]
        [MemberData(nameof(UntrustedBuffers))]
        public void LeavesEveryPropertyAsItWasForABufferItCannotTrust(byte[] buffer)
        {
            // The instance starts out holding a decoded packet, so any property the bad buffer
            // overwrote would differ from the snapshot.
            PacketArrivedEventArgs args = Decoded(Packet(6, m_TcpSegment));
            object[] before = Fields(args);

            args.SetArgs(buffer);

            Assert.Equal(before, Fields(args));
        }

        [Theory]
        [InlineData(1, "ICMP")]
        [InlineData(2, "IGMP")]
        [InlineData(6, "TCP")]
        [InlineData(17, "UDP")]
        [InlineData(47, "OTHER")]
        public void NamesTheProtocol(byte protocol, string name)
        {
            // Header-only packets are enough because only byte 9 is in play here. 47 has no name
            // of its own and maps to OTHER.
            Assert.Equal(name, Decoded(Packet(protocol, new byte[0])).Protocol);
        }

        [Fact]
        public void CountsIPOptionsInTheHeader()
        {
            byte[] packet = Packet(6, m_TcpSegment, 24);
            PacketArrivedEventArgs args = Decoded(packet);

            // With a 24-byte header the segment starts at offset 24, and the source port is still
            // read from the segment's first two bytes.
            Assert.Equal(24, args.IPHeaderLength);
            Assert.Equal(Hex(packet, 0, 24), args.IPHeaderContent);
            Assert.Equal(26, args.MessageLength);
            Assert.Equal(Hex(packet, 24, 26), args.MessageContent);
            Assert.Equal("49153", args.OriginationPort);
        }

        [Fact]
        public void DropsCapturedBytesPastTheTotalLength()
        {
            // Three extra bytes follow the packet. The length comes from the 46 in the
            // total-length field, not from the buffer's 49 bytes.
            byte[] packet = Packet(6, m_TcpSegment).Concat(new byte[] { 0xEE, 0xEE, 0xEE }).ToArray();
            PacketArrivedEventArgs args = Decoded(packet);

            Assert.Equal(46, args.PackageLength);
            Assert.Equal(26, args.MessageLength);
            Assert.Equal(Hex(packet, 20, 26), args.MessageContent);
        }

        // A header-only packet and a payload under 4 bytes reach neither the TCP header nor the ports.
        [Theory]
        [InlineData(0)]
        [InlineData(3)]
        public void KeepsTheTransportFieldsForAPayloadTooShortForThem(int payloadLength)
        {
            PacketArrivedEventArgs args = Decoded(Packet(6, m_TcpSegment));
            // The second payload is 0 or 3 bytes of the segment, fewer than the 4 that the two
            // ports need.
            byte[] packet = Packet(6, m_TcpSegment.Take(payloadLength).ToArray());

            args.SetArgs(packet);

            // The message fields follow the new packet, while the TCP header and port fields keep
            // the values from the first decode.
            Assert.Equal(payloadLength, args.MessageLength);
            Assert.Equal(Hex(m_TcpSegment, 0, payloadLength), args.MessageContent);
            Assert.Equal(24, args.TCPHeaderLength);
            Assert.Equal(Hex(m_TcpSegment, 0, 24), args.TCPHeaderContent);
            Assert.Equal("49153", args.OriginationPort);
            Assert.Equal("443", args.DestinationPort);
        }

        [Fact]
        public void SetsUdpPortsAndKeepsTheEarlierTcpHeader()
        {
            PacketArrivedEventArgs args = Decoded(Packet(6, m_TcpSegment));
            // 5353 -> 53, length 12, then "ping": too short for the TCP step.
            byte[] datagram = { 0x14, 0xE9, 0x00, 0x35, 0x00, 0x0C, 0, 0, 0x70, 0x69, 0x6E, 0x67 };

            // The 12-byte datagram has its ports in its first four bytes, so they are overwritten
            // while the TCP header fields keep the first packet's values.
            args.SetArgs(Packet(17, datagram));

            Assert.Equal("UDP", args.Protocol);
            Assert.Equal("5353", args.OriginationPort);
            Assert.Equal("53", args.DestinationPort);
            Assert.Equal(24, args.TCPHeaderLength);
            Assert.Equal(Hex(m_TcpSegment, 0, 24), args.TCPHeaderContent);
        }
    }
}
