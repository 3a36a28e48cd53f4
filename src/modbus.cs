using System;
using System.IO;
using System.Net.Sockets;

namespace ConveyMaintenance
{
    /// <summary>
    /// Modbus TCP client of one module: reads holding registers (function 0x03) on port 502. On
    /// the telnet port the same connection sends a request and parses the reply.
    /// </summary>
    public class modbus
    {
        /// <summary>
        /// Milliseconds that a connect or a read may take, so that a dead module fails instead of
        /// hanging the polling pass.
        /// </summary>
        const int iTimeout = 1000;
        /// <summary>
        /// A telnet reply ends when the module sends nothing for this many milliseconds.
        /// </summary>
        const int iTelnetPause = 100;

        public bool connected;
        public string _CURRENT_IP = "";
        /// <summary>
        /// Tells the last error, or "OK" after a good read.
        /// </summary>
        public string _STATUS = "";

        TcpClient client;
        NetworkStream stream;
        ushort wTransID;

        public modbus(string ip, int port)
        {
            ConnectSync(ip, port);
        }

        public void ConnectSync(string ip, int port)
        {
            disconnect();
            _CURRENT_IP = ip;
            try
            {
                client = new TcpClient();
                if (!client.ConnectAsync(ip, port).Wait(iTimeout))
                    throw new TimeoutException("Connect to " + ip + ":" + port + " timed out");
                client.ReceiveTimeout = iTimeout;
                client.SendTimeout = iTimeout;
                stream = client.GetStream();
                connected = true;
                _STATUS = "OK";
            }
            catch (Exception ex)
            {
                disconnect();
                _STATUS = ex.GetBaseException().Message;
            }
        }

        public void disconnect()
        {
            connected = false;
            if (stream != null) stream.Close();
            if (client != null) client.Close();
            stream = null;
            client = null;
        }

        /// <summary>
        /// Returns count registers from start, or null when the read fails; _STATUS then tells why.
        /// A connection whose read failed is closed, so a late answer is never taken for the next.
        /// </summary>
        public ushort[] ReadHoldingRegister(ushort start, ushort count)
        {
            if (!connected)
            {
                _STATUS = "Not connected to " + _CURRENT_IP;
                return null;
            }
            try
            {
                wTransID++;
                // MBAP header: transaction, protocol 0, length 6, unit 1; then the PDU. Big-endian.
                byte[] request = { (byte)(wTransID >> 8), (byte)wTransID, 0, 0, 0, 6, 1, 0x03,
                                   (byte)(start >> 8), (byte)start, (byte)(count >> 8), (byte)count };
                stream.Write(request, 0, request.Length);

                // MBAP header (7), function, then the byte count or the exception code.
                byte[] header = ReadExactly(9);
                if ((header[7] & 0x80) != 0)
                {
                    _STATUS = "Modbus exception " + header[8] + " from " + _CURRENT_IP;
                    return null;
                }
                byte[] data = ReadExactly(header[8]);
                ushort[] values = new ushort[data.Length / 2];
                for (int i = 0; i < values.Length; i++)
                    values[i] = (ushort)(data[2 * i] << 8 | data[2 * i + 1]);
                _STATUS = "OK";
                return values;
            }
            catch (Exception ex)
            {
                disconnect();
                _STATUS = ex.GetBaseException().Message;
                return null;
            }
        }

        byte[] ReadExactly(int length)
        {
            byte[] buffer = new byte[length];
            for (int read = 0; read < length; )
            {
                int n = stream.Read(buffer, read, length - read);
                if (n == 0) throw new IOException("Connection closed by " + _CURRENT_IP);
                read += n;
            }
            return buffer;
        }

        /// <summary>
        /// Sends the request on the open connection and reads the reply until the peer pauses.
        /// </summary>
        public ParceTelnet Telnet(byte[] request)
        {
            stream.Write(request, 0, request.Length);
            MemoryStream reply = new MemoryStream();
            byte[] buffer = new byte[1024];
            for (bool more = client.Client.Poll(iTimeout * 1000, SelectMode.SelectRead); more;
                 more = client.Client.Poll(iTelnetPause * 1000, SelectMode.SelectRead))
            {
                int n = stream.Read(buffer, 0, buffer.Length);
                if (n == 0) break;
                reply.Write(buffer, 0, n);
            }
            return new ParceTelnet(reply.ToArray());
        }
    }
}
