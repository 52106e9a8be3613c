using System.IO;
using System.Net.Sockets;
using System.Text;

namespace NetworkLayer.Comm
{
    /// <summary>
    /// A query to the service: a command, the profile that asks it and its text. On the wire, over
    /// TCP, the command on the first line, the profile on the second, then the text to the end of
    /// the sending; the answer is the text sent back.
    /// </summary>
    public class VNWPacket
    {
        private VNWPacket(string command, string payload)
        {
            Command = command;
            Payload = payload;
        }

        public string Command { get; }

        public string Payload { get; }

        /// <summary>
        /// The profile the query is asked for; empty for none.
        /// </summary>
        public string NoProfil { get; set; } = "";

        public static VNWPacket BuildQuery(string command, string payload)
        {
            return new VNWPacket(command, payload);
        }

        /// <summary>
        /// Sends the query to the service at host:port and returns its answer.
        /// </summary>
        public string Send(string host, int port)
        {
            using (var client = new TcpClient(host, port))
            using (var stream = client.GetStream())
            {
                var data = Encoding.UTF8.GetBytes(Command + "\n" + NoProfil + "\n" + Payload);
                stream.Write(data, 0, data.Length);
                client.Client.Shutdown(SocketShutdown.Send);
                using (var reader = new StreamReader(stream, Encoding.UTF8))
                    return reader.ReadToEnd();
            }
        }

        internal static VNWPacket Read(Stream stream)
        {
            var lines = new StreamReader(stream, Encoding.UTF8).ReadToEnd().Split(new[] { '\n' }, 3);
            return new VNWPacket(lines[0], lines.Length > 2 ? lines[2] : "") { NoProfil = lines.Length > 1 ? lines[1] : "" };
        }
    }
}
