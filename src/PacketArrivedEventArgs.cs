/**
* EventArgs类，存储发生数据包抓取的事件参数。本类主要暴露以下属性：MessageLength
MessageContent IPHeader内容 IPHeaderLength IPVersion Protocol IP_SourceIP
IP_DestinationIP TCPHeader内容 TCPHeaderLength Source Destination PackageLength
*/

using System;

namespace MyXP
{
    /// <summary>
    /// Parses one captured IPv4 packet from a raw byte buffer into header fields, which subscribers
    /// then read through plain get/set properties. SetArgs turns the buffer into a dash-separated
    /// hex string, so byte i starts at character 3*i, and it cuts every field out of that string by
    /// character offset. It checks the length fields first, then fills the IP header, protocol,
    /// addresses, payload, a TCP-style header and the ports, in that order; getIPAddress renders
    /// the four address bytes. Fields are only overwritten, never cleared, so an early return keeps
    /// values from any previous call.
    /// </summary>
    public class PacketArrivedEventArgs : System.EventArgs
    {
        private int m_IPHeaderLength;   //IP头内容长度
        private string m_IPHeaderContent;   //IP头内容
        private string m_IPVersion;  //IP协议版本
        private string m_Protocol;   //协议
        private string m_OriginationIPAddress;    //源IP地址
        private string m_DestinationIPAddress;    //目标IP地址
        private int m_TCPHeaderLength;  //TCP头内容长度
        private string m_TCPHeaderContent;   //TCP头内容
        private string m_OriginationPort;  //源端口
        private string m_DestinationPort;  //目标端口
        private int m_PackageLength;  //包长度，由IP头长度和包内容长度组成，为IP头长度和包内容长度之和
        private int m_MessageLength;  //包内容长度
        private string m_MessageContent;   //包内容

        /**
         * IP头长度
        */
        public int IPHeaderLength
        {
            get
            {
                return m_IPHeaderLength;
            }
            set
            {
                m_IPHeaderLength = value;
            }
        }

        /**
         * IP头内容
        */
        public string IPHeaderContent
        {
            get
            {
                return m_IPHeaderContent;
            }
            set
            {
                m_IPHeaderContent = value;
            }
        }

        /**
         * IP协议版本
        */
        public string IPVersion
        {
            get
            {
                return m_IPVersion;
            }
            set
            {
                m_IPVersion = value;
            }
        }

        /**
         * 使用的协议
        */
        public string Protocol
        {
            get
            {
                return m_Protocol;
            }
            set
            {
                m_Protocol = value;
            }
        }

        /**
         * 源IP地址
        */
        public string OriginationIPAddress
        {
            get
            {
                return m_OriginationIPAddress;
            }
            set
            {
                m_OriginationIPAddress = value;
            }
        }

        /**
         * 目标IP地址
        */
        public string DestinationIPAddress
        {
            get
            {
                return m_DestinationIPAddress;
            }
            set
            {
                m_DestinationIPAddress = value;
            }
        }

        /**
         * TCP头内容长度
        */
        public int TCPHeaderLength
        {
            get
            {
                return m_TCPHeaderLength;
            }
            set
            {
                m_TCPHeaderLength = value;
            }
        }

        /**
         * TCP头内容
        */
        public string TCPHeaderContent
        {
            get
            {
                return m_TCPHeaderContent;
            }
            set
            {
                m_TCPHeaderContent = value;
            }
        }

        /**
         * 源端口
        */
        public string OriginationPort
        {
            get
            {
                return m_OriginationPort;
            }
            set
            {
                m_OriginationPort = value;
            }
        }

        /**
        *目标端口
        */
        public string DestinationPort
        {
            get
            {
                return m_DestinationPort;
            }
            set
            {
                m_DestinationPort = value;
            }
        }

        /**
         * 包长度，由IP头长度和包内容长度组成，为IP头长度和包内容长度之和
        */
        public int PackageLength
        {
            get
            {
                return m_PackageLength;
            }
            set
            {
                m_PackageLength = value;
            }
        }

        /**
         * 包内容长度
        */
        public int MessageLength
        {
            get
            {
                return m_MessageLength;
            }
            set
            {
                m_MessageLength = value;
            }
        }

        /**
         * 包内容
        */
        public string MessageContent
        {
            get
            {
                return m_MessageContent;
            }
            set
            {
                m_MessageContent = value;
            }
        }

        /// <summary>
        /// Expects a buffer that begins at the IP header. Any failed check returns silently, so a
        /// caller can only tell a rejected buffer by the fields staying as they were.
        /// </summary>
        public void SetArgs(byte[] buf)
        {
            // Twenty bytes is the minimum IPv4 header, and the fixed offsets below reach up to
            // byte 19, the end of the destination address.
            if (buf == null || buf.Length < 20)
            {
                return;
            }
            // For example, bytes {0x45,0x00,0x00,0x3C} become "45-00-00-3C". That yields
            // packageLength 0*256+0x3C=60 and ipHeaderLength 5*4=20.
            string bufString = BitConverter.ToString(buf);
            //包里第3和第4个字节表示包长度，第3个字节的值乘以256再加上第4个字节的值
            int packageLength = Convert.ToInt32(bufString.Substring(6, 2), 16) * 16 * 16
                                + Convert.ToInt32(bufString.Substring(9, 2), 16);
            //IP头的长度反映在第1个字节的低4位上，乘以4等于IP头的长度
            int ipHeaderLength = Convert.ToInt32(bufString.Substring(1, 1), 16) * 4;
            // Rejects a declared total length longer than the buffer and a header length outside
            // 20..packageLength. These bounds keep the Substring calls below in range.
            if (packageLength > buf.Length || ipHeaderLength < 20 || ipHeaderLength > packageLength)
            {
                return;
            }
            // Buffer bytes past the declared length are dropped, and the minus one leaves off the
            // final dash, so 60 bytes give 179 characters.
            m_PackageLength = packageLength;
            //去除缓冲区中超出包长度的部分
            string packageString = bufString.Substring(0, 3 * m_PackageLength - 1);
            m_IPHeaderLength = ipHeaderLength;
            //获取IP头内容
            m_IPHeaderContent = packageString.Substring(0, 3 * m_IPHeaderLength - 1);
            //第1个字节的高4位为IP版本
            m_IPVersion = m_IPHeaderContent.Substring(0, 1);
            //字符串中下标为27的两个字符，标志该包作用的协议，值为 01 的时候为 ICMP协议，为 06 的时候为TCP协议，为02的时候为IGMP协议，为11（即17）的时候为UDP协议
            string protocol = m_IPHeaderContent.Substring(27, 2);
            // Index 27 is byte 9 (3*9), and the codes are compared as hex text.
            switch (protocol)
            {
                case "01":
                    m_Protocol = "ICMP";
                    break;
                case "02":
                    m_Protocol = "IGMP";
                    break;
                case "06":
                    m_Protocol = "TCP";
                    break;
                case "11":
                    m_Protocol = "UDP";
                    break;
                default:
                    m_Protocol = "OTHER";
                    break;
            }
            //提取源IP位于字符串中的下标36到46
            string strOriginationIP = m_IPHeaderContent.Substring(36, 11);
            // Index 36 is byte 12, and 11 characters cover four bytes with their dashes, e.g.
            // "C0-A8-00-01". The destination at 48 is byte 16, ending at character 59 of the
            // header string, which is at least 59 characters long.
            m_OriginationIPAddress = getIPAddress(strOriginationIP);
            //提取目标IP位于字符串中的下标48到58
            string strDestinationIP = m_IPHeaderContent.Substring(48, 11);
            m_DestinationIPAddress = getIPAddress(strDestinationIP);
            //取出包内容的长度
            m_MessageLength = m_PackageLength - m_IPHeaderLength;
            //取出内容
            m_MessageContent = m_IPHeaderLength < m_PackageLength
                                ? packageString.Substring(m_IPHeaderLength * 3)
                                : string.Empty;
            //根据包中内容获取TCP头
            try
            {
                // Offset 36 is payload byte 12; its first hex digit (the high nibble) times 4
                // gives the header length, e.g. "50" gives 20. This runs for every protocol, not
                // just TCP. The empty catch swallows range errors from a short payload, in which
                // case the length may already be updated while the content keeps its earlier
                // value.
                m_TCPHeaderLength = Convert.ToInt32(m_MessageContent.Substring(36, 1), 16) * 4;
                m_TCPHeaderContent = m_MessageContent.Substring(0, 3 * m_TCPHeaderLength - 1);
            }
            catch
            {
            }
            //根据包中内容获取源和目标端口号
            if (m_MessageContent.Length < 11)
            {
                // Fewer than 11 characters means fewer than four payload bytes, which is too few
                // for two 16-bit port numbers, so the ports keep their earlier values.
                return;
            }
            // Payload bytes 0-1 form the source port, high byte first, e.g. "1F-90" gives
            // 31*256+144=8080.
            m_OriginationPort = (Convert.ToUInt32(m_MessageContent.Substring(0, 2), 16) * 16 * 16
                                + Convert.ToUInt32(m_MessageContent.Substring(3, 2), 16)).ToString();
            // Bytes 2-3, at characters 6 and 9, give the destination port in the same way.
            m_DestinationPort = (Convert.ToUInt32(m_MessageContent.Substring(6, 2), 16) * 16 * 16
                                + Convert.ToUInt32(m_MessageContent.Substring(9, 2), 16)).ToString();
        }

        /**
         * 将以-分隔的16进制字符串转换为点分十进制IP地址
        */
        private string getIPAddress(string ipAddress)
        {
            // A null input yields an empty string instead of an address.
            if (ipAddress == null)
            {
                return string.Empty;
            }
            string[] strIP = ipAddress.Split('-');
            string returnstrIP = string.Empty;
            // Each dash-separated hex pair becomes its decimal value followed by a dot, so
            // "C0-A8-00-01" builds "192.168.0.1.".
            foreach (string str in strIP)
            {
                returnstrIP += Convert.ToInt32(str, 16).ToString();
                returnstrIP += ".";
            }
            // Trims the trailing dot left by the loop.
            return returnstrIP.Substring(0, returnstrIP.Length - 1);
        }
    }
}
