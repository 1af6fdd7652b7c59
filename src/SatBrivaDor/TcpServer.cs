/*
 * Accepts TCP clients on a given port and prints each ASCII text line they send to the console
 * until the client closes the connection.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SatBrivaDor
{
    class TcpServer
    {
        TcpListener _server;
        Boolean _isRunning;

        /// <summary>
        /// Starts listening, then enters LoopClients, which loops while _isRunning is true. Nothing
        /// in this class sets it to false, so the constructor does not return.
        /// </summary>
        public TcpServer(int port)
        {
            _server = new TcpListener(IPAddress.Any, port);
            _server.Start();

            _isRunning = true;

            LoopClients();
        }

        public void LoopClients()
        {
            while (_isRunning)
            {
                TcpClient newClient = _server.AcceptTcpClient();

                Thread t = new Thread(new ParameterizedThreadStart(HandleClient));
                t.Start(newClient);
            }
        }

        /// <summary>
        /// ReadLine returns null at end of stream, which ends the loop. The reader and writer share
        /// the client's stream, which Close releases.
        /// </summary>
        public void HandleClient(Object obj)
        {
            TcpClient client = (TcpClient)obj;
            var sWriter = new StreamWriter(client.GetStream(), Encoding.ASCII);
            var sReader = new StreamReader(client.GetStream(), Encoding.ASCII);
            Boolean bClientConnected = true;
            String sData = null;

            while (bClientConnected)
            {
                sData = sReader.ReadLine();
                if (sData == null)
                {
                    bClientConnected = false;
                    break;
                }
                Console.WriteLine("Client &gt; " + sData);
            }

            client.Close();
        }
    }
}
