// Stand-in for SQL Server: one client connection speaking TDS 7.4 without encryption.
// PRELOGIN, LOGIN7 and SQL batches are answered; each batch runs through the Catalog.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace SqlServerStandIn
{
    class TdsSession
    {
        const byte SqlBatch = 0x01, TabularResult = 0x04, Login7 = 0x10, PreLogin = 0x12;
        /// <summary>
        /// Responses always use 4096-byte packets; the packet size a client asks for in LOGIN7 is
        /// not read, whereas SQL Server uses the negotiated size.
        /// </summary>
        const int PacketSize = 4096;

        readonly TcpClient client;
        readonly NetworkStream stream;
        readonly Catalog catalog;
        readonly Session session = new Session();

        public TdsSession(TcpClient client, Catalog catalog)
        {
            this.client = client;
            this.stream = client.GetStream();
            this.catalog = catalog;
        }

        public void Run()
        {
            try
            {
                byte type, status;
                byte[] message;
                while ((message = ReadMessage(out type, out status)) != null)
                {
                    // Any other message type, such as an RPC request or an attention signal, ends
                    // the connection here; SQL Server answers RPC requests and cancels the running
                    // batch on attention.
                    if (type == PreLogin)
                        Send(PreLoginResponse());
                    else if (type == Login7)
                    {
                        if (!Login(message))
                            break;
                    }
                    else if (type == SqlBatch && session.Login != null)
                    {
                        // RESETCONNECTION (0x08) or RESETCONNECTIONSKIPTRAN (0x10): a pooled
                        // connection starts again in the login's database.
                        if ((status & 0x18) != 0)
                            session.Database = session.LoginDatabase;
                        Send(Batch(message));
                    }
                    else
                        break;
                }
            }
            catch (IOException)
            {
            }
            finally
            {
                client.Close();
            }
        }

        // Reads the packets of one message, up to the one with the end-of-message status bit.
        byte[] ReadMessage(out byte type, out byte status)
        {
            type = status = 0;
            var message = new MemoryStream();
            byte[] header = new byte[8];
            bool first = true;
            while (true)
            {
                if (!ReadExactly(header, 8))
                    return null;
                if (first)
                {
                    type = header[0];
                    status = header[1];
                    first = false;
                }
                int length = (header[2] << 8) | header[3];
                byte[] data = new byte[length - 8];
                if (!ReadExactly(data, data.Length))
                    return null;
                message.Write(data, 0, data.Length);
                if ((header[1] & 0x01) != 0)
                    return message.ToArray();
            }
        }

        bool ReadExactly(byte[] buffer, int count)
        {
            int read = 0;
            while (read < count)
            {
                int n = stream.Read(buffer, read, count - read);
                if (n == 0)
                    return false;
                read += n;
            }
            return true;
        }

        void Send(byte[] payload)
        {
            int offset = 0;
            byte packetId = 1;
            do
            {
                int size = Math.Min(PacketSize - 8, payload.Length - offset);
                bool last = offset + size == payload.Length;
                byte[] packet = new byte[size + 8];
                packet[0] = TabularResult;
                packet[1] = (byte)(last ? 0x01 : 0x00);
                packet[2] = (byte)((size + 8) >> 8);
                packet[3] = (byte)((size + 8) & 0xFF);
                packet[6] = packetId++;
                Buffer.BlockCopy(payload, offset, packet, 8, size);
                stream.Write(packet, 0, packet.Length);
                offset += size;
            } while (offset < payload.Length);
        }

        // VERSION, ENCRYPTION (not supported, so nothing is encrypted), INSTOPT, THREADID, MARS.
        static byte[] PreLoginResponse()
        {
            byte[][] values =
            {
                new byte[] { 15, 0, 0x07, 0xD0, 0, 0 },
                new byte[] { 0x02 },
                new byte[] { 0x00 },
                new byte[0],
                new byte[] { 0x00 },
            };
            var response = new MemoryStream();
            int offset = values.Length * 5 + 1;
            for (int token = 0; token < values.Length; token++)
            {
                response.WriteByte((byte)token);
                response.WriteByte((byte)(offset >> 8));
                response.WriteByte((byte)offset);
                response.WriteByte((byte)(values[token].Length >> 8));
                response.WriteByte((byte)values[token].Length);
                offset += values[token].Length;
            }
            response.WriteByte(0xFF);
            foreach (byte[] value in values)
                response.Write(value, 0, value.Length);
            return response.ToArray();
        }

        bool Login(byte[] login)
        {
            var tokens = new TokenWriter();
            try
            {
                // Only the user name, password and database are read from LOGIN7; the TDS version,
                // packet size and option flags the client sends are ignored, and TDS 7.4 is always
                // acknowledged.
                catalog.LogIn(session, LoginString(login, 40), DecodePassword(login, 44), LoginString(login, 68));
            }
            catch (SqlServerError error)
            {
                tokens.Error(error);
                tokens.Done(0x02);
                Send(tokens.ToArray());
                return false;
            }

            // Only a database ENVCHANGE is sent, whereas SQL Server also reports the language,
            // collation and packet size at login.
            tokens.EnvChangeDatabase(session.Database, "master");
            tokens.Info(5701, "Changed database context to '" + session.Database + "'.");
            tokens.LoginAck();
            tokens.Done(0x00);
            Send(tokens.ToArray());
            return true;
        }

        static string LoginString(byte[] login, int at)
        {
            int offset = BitConverter.ToUInt16(login, at);
            int chars = BitConverter.ToUInt16(login, at + 2);
            return Encoding.Unicode.GetString(login, offset, chars * 2);
        }

        // LOGIN7 sends the password with each byte's nibbles swapped and then XORed with 0xA5.
        static string DecodePassword(byte[] login, int at)
        {
            int offset = BitConverter.ToUInt16(login, at);
            int chars = BitConverter.ToUInt16(login, at + 2);
            byte[] bytes = new byte[chars * 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                int b = login[offset + i] ^ 0xA5;
                bytes[i] = (byte)(((b & 0x0F) << 4) | (b >> 4));
            }
            return Encoding.Unicode.GetString(bytes);
        }

        // The batch text follows ALL_HEADERS, whose first four bytes give its total length.
        byte[] Batch(byte[] message)
        {
            int headers = BitConverter.ToInt32(message, 0);
            string sql = Encoding.Unicode.GetString(message, headers, message.Length - headers);

            var tokens = new TokenWriter();
            List<List<string>> statements;
            try
            {
                statements = Catalog.Parse(sql);
            }
            catch (SqlServerError error)
            {
                tokens.Error(error);
                tokens.Done(0x02);
                return tokens.ToArray();
            }

            // As in SQL Server, a statement's error ends that statement, not the batch.
            for (int i = 0; i < statements.Count; i++)
            {
                string before = session.Database;
                ushort status = (ushort)(i < statements.Count - 1 ? 0x01 : 0x00);
                try
                {
                    catalog.Execute(session, statements[i]);
                    if (before != session.Database)
                    {
                        tokens.EnvChangeDatabase(session.Database, before);
                        tokens.Info(5701, "Changed database context to '" + session.Database + "'.");
                    }
                }
                catch (SqlServerError error)
                {
                    tokens.Error(error);
                    status |= 0x02;
                }
                tokens.Done(status);
            }
            if (statements.Count == 0)
                tokens.Done(0x00);
            return tokens.ToArray();
        }
    }

    // The tokens of one response, in TDS 7.4's layout (little-endian numbers, UCS-2 text).
    class TokenWriter
    {
        readonly MemoryStream body = new MemoryStream();

        public byte[] ToArray()
        {
            return body.ToArray();
        }

        public void EnvChangeDatabase(string newName, string oldName)
        {
            var value = new MemoryStream();
            value.WriteByte(1);
            BVarChar(value, newName);
            BVarChar(value, oldName);
            Token(0xE3, value);
        }

        public void Info(int number, string message)
        {
            Message(0xAB, number, 0, message);
        }

        public void Error(SqlServerError error)
        {
            Message(0xAA, error.Number, error.Severity, error.Message);
        }

        void Message(byte token, int number, byte severity, string message)
        {
            var value = new MemoryStream();
            value.Write(BitConverter.GetBytes(number), 0, 4);
            value.WriteByte(1);
            value.WriteByte(severity);
            value.Write(BitConverter.GetBytes((ushort)message.Length), 0, 2);
            byte[] text = Encoding.Unicode.GetBytes(message);
            value.Write(text, 0, text.Length);
            BVarChar(value, Environment.MachineName);
            BVarChar(value, "");
            // The line number is always 1 and the procedure name is empty, whereas SQL Server
            // gives the line within the batch that raised the message.
            value.Write(BitConverter.GetBytes(1), 0, 4);
            Token(token, value);
        }

        // Interface T-SQL, TDS 7.4, then the server's name and version 15.0.2000.
        public void LoginAck()
        {
            var value = new MemoryStream();
            value.WriteByte(1);
            value.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 }, 0, 4);
            BVarChar(value, "Microsoft SQL Server");
            value.Write(new byte[] { 15, 0, 0x07, 0xD0 }, 0, 4);
            Token(0xAD, value);
        }

        public void Done(ushort status)
        {
            body.WriteByte(0xFD);
            body.Write(BitConverter.GetBytes(status), 0, 2);
            body.Write(new byte[10], 0, 10);
        }

        void Token(byte token, MemoryStream value)
        {
            body.WriteByte(token);
            body.Write(BitConverter.GetBytes((ushort)value.Length), 0, 2);
            value.WriteTo(body);
        }

        static void BVarChar(MemoryStream stream, string text)
        {
            stream.WriteByte((byte)text.Length);
            byte[] bytes = Encoding.Unicode.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }
    }
}
