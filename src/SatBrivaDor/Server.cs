/*
 * Receives raw TCP messages on port 3000, one per connection, splits each on '|||' and sends sales
 * (EM) or cancellations (CN) to the device class chosen by the TipoEquipamentoSat setting. The
 * constructor starts a listener thread. For GERSAT that thread first logs the DLL version and a
 * device query, then it accepts clients forever and handles each one on its own thread. Session
 * numbers already seen are kept in two static lists shared by all threads, so a repeated number
 * for the same operation is logged and dropped. Nothing is written back to the socket, and each
 * connection is closed after its message is processed.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace SatBrivaDor
{
    class Server
    {
        private TcpListener tcpListener;
        private Thread listenThread;

        /// <summary>
        /// Session numbers of sales already handled. Entries are never removed, so a number is
        /// accepted once for the life of the process. Access this list only under a lock on it.
        /// </summary>
        private static List<string> listaNumeroSessao = new List<string>();
        /// <summary>
        /// The same rule applies to cancellations. This list is kept apart so one session number
        /// can appear once as a sale and once as a cancellation.
        /// </summary>
        private static List<string> listaNumeroSessaoCancelamento = new List<string>();

        [DllImport("GERSAT.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr VersaoDllGerSAT();

        [DllImport("GERSAT.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr ConsultarSAT(int numeroSessao);

        [DllImport("GERSAT.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr TesteFimAFim(IntPtr numeroSessao, [MarshalAs(UnmanagedType.LPStr)] string codigoDeAtivacao, [MarshalAs(UnmanagedType.LPStr)] string dadosVenda);

        /// <summary>
        /// Only creates the listener and starts the thread. Start on the listener runs inside
        /// ListenForClients, so a port already in use fails on that thread, outside this catch.
        /// </summary>
        public Server()
        {
            Log.Logar("Classe Server iniciada para ler Socket", true);

            try
            {
                this.tcpListener = new TcpListener(IPAddress.Any, 3000);
                this.listenThread = new Thread(new ThreadStart(ListenForClients));
                this.listenThread.Start();
            }
            catch(Exception e)
            {
                Console.Write(e);

                Log.Logar("Server construtor - ERRO Message: " + e.Message);
                Log.Logar("Server construtor - ERRO InnerException: " + e.InnerException);
                Log.Logar("Server construtor - ERRO StackTrace: " + e.StackTrace);
            }
        }

        private void ListenForClients()
        {
            this.tcpListener.Start();

            // The setting is read once when the thread starts. A null setting throws
            // NullReferenceException here, before the accept loop begins and outside any try.
            string tipoEquipamentoSat = ConfigurationManager.AppSettings.Get("TipoEquipamentoSat");

            if (tipoEquipamentoSat.Equals("GERSAT"))
            {
                try
                {
                    IntPtr versao = VersaoDllGerSAT();
                    string valorVersao = Marshal.PtrToStringAnsi(versao);

                    Log.Logar("Server - Versão DLL - inicio: " + valorVersao);

                    Log.Logar("Server - Consulta sat - inicio");

                    Random gerador = new Random();

                    // Random session number for the query: NextDouble in [0,1) times 90000 gives
                    // [0,90000), and floor plus 10000 gives 10000 to 99999. For example, 0.5 gives
                    // 45000, then 55000.
                    double numeroSessao = gerador.NextDouble() * 90000;
                    double numeroFinal = Math.Floor(numeroSessao) + 10000;

                    IntPtr consultaSat = ConsultarSAT((int)numeroFinal);
                    string retornoConsultaSat = Marshal.PtrToStringAnsi(consultaSat);

                    Log.Logar("Server - Consulta sat - Fim: " + retornoConsultaSat);
                }
                catch (Exception e)
                {
                    Console.Write(e);

                    Log.Logar("Server construtor - ERRO Message: " + e.Message);
                    Log.Logar("Server construtor - ERRO InnerException: " + e.InnerException);
                    Log.Logar("Server construtor - ERRO StackTrace: " + e.StackTrace);
                }
            }
            
            // This loop never ends. Each accepted client gets a new thread, with no limit on how
            // many run at once.
            while (true)
            {
                TcpClient client = this.tcpListener.AcceptTcpClient();

                Thread clientThread = new Thread(new ParameterizedThreadStart(HandleClientComm));
                clientThread.Start(client);
            }
        }

        /// <summary>
        /// Reads one message from the client, decodes it as UTF-8 and hands it to ProcessarDados on
        /// this thread. Errors are logged, and the connection is always closed in finally.
        /// </summary>
        private void HandleClientComm(object client)
        {
            try
            {
                Log.Logar("Server - Dados recebidos no socket - inicio: " + DateTime.Now.ToString());

                TcpClient tcpClient = (TcpClient)client;
                NetworkStream clientStream = tcpClient.GetStream();

                Log.Logar("Server - Dados recebidos no socket - bytes: " + DateTime.Now.ToString());

                // The chunk size comes from the socket's receive buffer size, and the MemoryStream
                // collects all chunks.
                byte[] message = new byte[tcpClient.ReceiveBufferSize];
                var recebidos = new MemoryStream();

                // Reads at least once, blocking until data or end of stream arrives, then keeps
                // reading only while bytes are already buffered. The message is whatever has
                // arrived when DataAvailable turns false. A read of 0 at end of stream writes
                // nothing.
                do
                {
                    int lidos = clientStream.Read(message, 0, message.Length);
                    recebidos.Write(message, 0, lidos);
                }
                while (clientStream.DataAvailable);

                Log.Logar("Server - Dados recebidos no socket - read: " + DateTime.Now.ToString());

                // All chunks are joined before decoding, so a multi-byte UTF-8 character split
                // across reads is still decoded whole.
                var dados = Encoding.UTF8.GetString(recebidos.ToArray());

                // Trailing NUL characters are not counted in the logged length, though dados
                // itself keeps them.
                Log.Logar("Server - Dados recebidos no socket - tamanho: " + dados.TrimEnd('\0').Length);

                ProcessarDados(dados);
            }
            catch(Exception e)
            {
                Log.Logar("Server - ERRO Message: " + e.Message);
                Log.Logar("Server - ERRO InnerException: " + e.InnerException);
                Log.Logar("Server - ERRO StackTrace: " + e.StackTrace);

                Console.Write(e);
            }
            finally
            {
                ((TcpClient)client).Close();
            }
        }

        /// <summary>
        /// Fields after splitting on '|||': 1 is the operation, 2 the XML, 3 the activation code, 4
        /// the session number and 5 the sale id. For EM, 6 is the CNPJ, 7 the company id and 8 the
        /// callback address. For CN, 6 is the access key and 7 the callback address. Field 0 is
        /// ignored. A message with fewer fields throws IndexOutOfRangeException, which
        /// HandleClientComm logs when it is the caller.
        /// </summary>
        public static void ProcessarDados(string dados)
        {
            var arraydados = dados.Split(new string[] { "|||" }, StringSplitOptions.None);

            string tipoEquipamentoSat = ConfigurationManager.AppSettings.Get("TipoEquipamentoSat");

            // With no '|||' the array has one element and the message is dropped silently. An
            // operation other than EM or CN is only logged.
            if (arraydados.Length > 1)
            {
                string operacao = arraydados[1];

                Log.Logar("Server - tokens - Inicio - " + operacao);

                if (operacao.Equals("EM"))
                {
                    // Field 3, the activation code, is masked as *** in the log.
                    Log.Logar("Server - tokens: " + "***" + ", " + arraydados[4] + ", " + arraydados[5] + ", " + arraydados[6] + ", " + arraydados[7]);

                    bool duplicada;
                    // Check and add run under one lock so two threads with the same session number
                    // cannot both pass. The session is recorded before the device call, so a
                    // failed sale still blocks a retry with that number.
                    lock (listaNumeroSessao)
                    {
                        duplicada = listaNumeroSessao.Contains(arraydados[4]);
                        if (!duplicada)
                        {
                            listaNumeroSessao.Add(arraydados[4]);
                        }
                    }

                    if (duplicada)
                    {
                        Console.WriteLine("Requisição duplicada: " + arraydados[4]);
                        Log.Logar("Server - Requisição duplicada - " + arraydados[4]);
                    }
                    else
                    {
                        // NUL characters are removed from the XML before it reaches the device.
                        string xml = arraydados[2].Replace("\0", string.Empty);

                        // Each equipment type maps to its own class. An unknown type calls none,
                        // yet the session number stays recorded.
                        if (tipoEquipamentoSat.Equals("ELGIN2"))
                        {
                            ComunicacaoSatElgin2.comunicarSat(operacao, xml, arraydados[3], arraydados[4], arraydados[5], arraydados[6], arraydados[7], arraydados[8]);
                        }
                        else if (tipoEquipamentoSat.Equals("GERSAT") || tipoEquipamentoSat.Equals("EPSON"))
                        {
                            ComunicacaoSatEpsonGertec.comunicarSat(operacao, xml, arraydados[3], arraydados[4], arraydados[5], arraydados[6], arraydados[7], arraydados[8]);
                        }
                        else if (tipoEquipamentoSat.Equals("SWEDA"))
                        {
                            ComunicacaoSatSweda.comunicarSat(operacao, xml, arraydados[3], arraydados[4], arraydados[5], arraydados[6], arraydados[7], arraydados[8]);
                        }
                        else if (tipoEquipamentoSat.Equals("DIMEP"))
                        {
                            ComunicacaoSatDimep.comunicarSat(operacao, xml, arraydados[3], arraydados[4], arraydados[5], arraydados[6], arraydados[7], arraydados[8]);
                        }
                        else if (tipoEquipamentoSat.Equals("TANCA"))
                        {
                            ComunicacaoSatTanca.ComunicarSat(operacao, xml, arraydados[3], arraydados[4], arraydados[5], arraydados[6], arraydados[7], arraydados[8]);
                        }
                        else if (tipoEquipamentoSat.Equals("BEMATECH"))
                        {
                            ComunicacaoSatBematech.ComunicarSat(operacao, xml, arraydados[3], arraydados[4], arraydados[5], arraydados[6], arraydados[7], arraydados[8]);
                        }
                        else if (tipoEquipamentoSat.Equals("EMULADOR"))
                        {
                            ComunicacaoSatEmulador.comunicarSat(operacao, xml, arraydados[3], arraydados[4], arraydados[5], arraydados[6], arraydados[7], arraydados[8]);
                        }
                    }
                }
                else if (operacao.Equals("CN"))
                {
                    bool duplicada;
                    // Same check-and-add as for sales, on the cancellation list.
                    lock (listaNumeroSessaoCancelamento)
                    {
                        duplicada = listaNumeroSessaoCancelamento.Contains(arraydados[4]);
                        if (!duplicada)
                        {
                            listaNumeroSessaoCancelamento.Add(arraydados[4]);
                        }
                    }

                    if (duplicada)
                    {
                        Console.WriteLine("Requisição duplicada: " + arraydados[4]);

                        Log.Logar("Server - Requisição duplicada - " + arraydados[4]);
                    }
                    else
                    {
                        Log.Logar("Server - Cancelamento - inicio");

                        string xml = arraydados[2].Replace("\0", string.Empty);

                        // Logs fields 4 to 6, which here are the session number, sale id and
                        // access key, with the activation code masked.
                        Log.Logar("Server - tokens: "  + "***" + ", " + arraydados[4] + ", " + arraydados[5] + ", " + arraydados[6]);

                        if (tipoEquipamentoSat.Equals("ELGIN2"))
                        {
                            ComunicacaoSatElgin2.comunicarSatCancelamento(operacao, xml, arraydados[3], arraydados[4], arraydados[5], arraydados[6], arraydados[7]);
                        }
                        else if (tipoEquipamentoSat.Equals("GERSAT") || tipoEquipamentoSat.Equals("EPSON"))
                        {
                            ComunicacaoSatEpsonGertec.comunicarSatCancelamento(operacao, xml, arraydados[3], arraydados[4], arraydados[5], arraydados[6], arraydados[7]);
                        }
                        else if (tipoEquipamentoSat.Equals("SWEDA"))
                        {
                            ComunicacaoSatSweda.comunicarSatCancelamento(operacao, xml, arraydados[3], arraydados[4], arraydados[5], arraydados[6], arraydados[7]);
                        }
                        else if (tipoEquipamentoSat.Equals("DIMEP"))
                        {
                            ComunicacaoSatDimep.comunicarSatCancelamento(operacao, xml, arraydados[3], arraydados[4], arraydados[5], arraydados[6], arraydados[7]);
                        }
                        else if (tipoEquipamentoSat.Equals("TANCA"))
                        {
                            ComunicacaoSatTanca.ComunicarSatCancelamento(operacao, xml, arraydados[3], arraydados[4], arraydados[5], arraydados[6], arraydados[7]);
                        }
                        else if (tipoEquipamentoSat.Equals("BEMATECH"))
                        {
                            ComunicacaoSatBematech.ComunicarSatCancelamento(operacao, xml, arraydados[3], arraydados[4], arraydados[5], arraydados[6], arraydados[7]);
                        }
                        else if (tipoEquipamentoSat.Equals("EMULADOR"))
                        {
                            ComunicacaoSatEmulador.comunicarSatCancelamento(operacao, xml, arraydados[3], arraydados[4], arraydados[5], arraydados[6], arraydados[7]);
                        }
                    }
                }
            }
        }
    }
}
