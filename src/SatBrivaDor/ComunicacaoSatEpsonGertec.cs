/*
 * Sends a sale or a cancellation XML to a SAT device through the native GERSAT.dll exports,
 * choosing the path by the TipoEquipamentoSat app setting, then posts the device's text reply
 * through the inherited enviarRespostaBrivaDor. GERSAT and EPSON use the activation code from the
 * caller, while EMULADOR replaces it with the CodigoAtivacaoEmulador setting. Any other type skips
 * the device call and posts an empty reply. Errors inside the try are logged, not rethrown.
 */
using System;
using System.Configuration;
using System.Net.Http;
using System.Runtime.InteropServices;

namespace SatBrivaDor
{
    internal class ComunicacaoSatEpsonGertec : ComunicacaoSat
    {
        private static readonly HttpClient client = new HttpClient();

        [DllImport("GERSAT.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr EnviarDadosVenda(IntPtr numeroSessao, [MarshalAs(UnmanagedType.LPStr)] string codigoDeAtivacao, [MarshalAs(UnmanagedType.LPStr)] string dadosVenda);

        [DllImport("GERSAT.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr CancelarUltimaVenda(IntPtr numeroSessao, [MarshalAs(UnmanagedType.LPStr)] string codigoDeAtivacao, [MarshalAs(UnmanagedType.LPStr)] string chaveAcesso, [MarshalAs(UnmanagedType.LPStr)] string dadosVenda);

        public static void comunicarSat(string operacao, string xml, string codigoAtivacao, string numeroSessao, string vendaId, string cnpj, string empresaId, string urlRetorno)
        {
            // This is parsed before the try, so a numeroSessao that is not an integer throws
            // FormatException to the caller instead of being logged. The value reaches the DLL as
            // a pointer-sized integer, not as an address.
            IntPtr numeroSessaoSat = new IntPtr(int.Parse(numeroSessao));
            try
            {
                // A missing setting yields null, and the Equals call below then throws
                // NullReferenceException. The catch logs it, and no callback is posted in that
                // case.
                string tipoEquipamentoSat = ConfigurationManager.AppSettings.Get("TipoEquipamentoSat");

                Log.Logar("ComunicacaoSat - comunicarSat - Tipo Equipamento: " + tipoEquipamentoSat);

                string returnSat = "";
                if (tipoEquipamentoSat.Equals("GERSAT") || tipoEquipamentoSat.Equals("EPSON"))
                {
                    IntPtr returnIntPtr = EnviarDadosVenda(numeroSessaoSat, codigoAtivacao, xml);
                    // The DLL returns a pointer to an ANSI string. For a null pointer
                    // PtrToStringAnsi gives null, and returnSat.Length then throws into the catch.
                    returnSat = Marshal.PtrToStringAnsi(returnIntPtr);

                    string logRetornoSat = "";
                    // Only the first 100 characters go to the log: a 350-character reply is logged
                    // as characters 0 to 99, while the full reply is still posted.
                    if (returnSat.Length > 100)
                    {
                        logRetornoSat = returnSat.Substring(0, 100);
                    }
                    else
                    {
                        logRetornoSat = returnSat;
                    }

                    Log.Logar("ComunicacaoSat - comunicarSat - RetornoSat: " + logRetornoSat);
                }
                else if (tipoEquipamentoSat.Equals("EMULADOR"))
                {

                    // The emulator path ignores the activation code sent by the caller.
                    codigoAtivacao = ConfigurationManager.AppSettings.Get("CodigoAtivacaoEmulador");

                    IntPtr returnIntPtr = EnviarDadosVenda(numeroSessaoSat, codigoAtivacao, xml);
                    returnSat = Marshal.PtrToStringAnsi(returnIntPtr);

                    string logRetornoSat = "";
                    if (returnSat.Length > 100)
                    {
                        logRetornoSat = returnSat.Substring(0, 100);
                    }
                    else
                    {
                        logRetornoSat = returnSat;
                    }

                    Log.Logar("ComunicacaoSat - comunicarSat - RetornoSat: " + logRetornoSat);
                }

                // On the sale path chaveAcesso is sent as null, while cnpj and empresaId come from
                // the request.
                enviarRespostaBrivaDor(returnSat, numeroSessao, vendaId, cnpj, empresaId, urlRetorno, null, xml, operacao);
            }
            catch (Exception e)
            {
                Console.Write(e);

                Log.Logar("ComunicacaoSat - ERRO Message: " + e.Message);
                Log.Logar("ComunicacaoSat - ERRO InnerException: " + e.InnerException);
                Log.Logar("ComunicacaoSat - ERRO StackTrace: " + e.StackTrace);
            }
        }

        /// <summary>
        /// Cancels through CancelarUltimaVenda, passing the access key of the sale. Unlike
        /// comunicarSat, the session number is parsed inside the try, so a bad value is logged
        /// instead of thrown.
        /// </summary>
        public static void comunicarSatCancelamento(string operacao, string xml, string codigoAtivacao, string numeroSessao, string vendaId, string chaveAcesso, string urlRetorno)
        {
            try
            {
                string tipoEquipamentoSat = ConfigurationManager.AppSettings.Get("TipoEquipamentoSat");

                Log.Logar("ComunicacaoSat - comunicarSat - Tipo Equipamento: " + tipoEquipamentoSat);

                string returnSat = "";
                if (tipoEquipamentoSat.Equals("GERSAT") || tipoEquipamentoSat.Equals("EPSON"))
                {
                    IntPtr numeroSessaoSat = new IntPtr(int.Parse(numeroSessao));

                    Log.Logar("ComunicacaoSat - comunicarSat - Inicio cancelamento: ");
                    IntPtr returnIntPtr = CancelarUltimaVenda(numeroSessaoSat, codigoAtivacao, chaveAcesso, xml);
                    returnSat = Marshal.PtrToStringAnsi(returnIntPtr);
                    // On this path the reply is logged in full, without the 100-character cut used
                    // by the emulator path.
                    Log.Logar("ComunicacaoSat - comunicarSatCancelamento - RetornoSat: " + returnSat);
                }
                else if (tipoEquipamentoSat.Equals("EMULADOR"))
                {
                    codigoAtivacao = ConfigurationManager.AppSettings.Get("CodigoAtivacaoEmulador");

                    IntPtr numeroSessaoSat = new IntPtr(int.Parse(numeroSessao));

                    IntPtr returnIntPtr = CancelarUltimaVenda(numeroSessaoSat, codigoAtivacao, chaveAcesso, xml);
                    returnSat = Marshal.PtrToStringAnsi(returnIntPtr);

                    string logRetornoSat = "";
                    if (returnSat.Length > 100)
                    {
                        logRetornoSat = returnSat.Substring(0, 100);
                    }
                    else
                    {
                        logRetornoSat = returnSat;
                    }

                    Log.Logar("ComunicacaoSat - comunicarSatCancelamento - RetornoSat: " + logRetornoSat);
                }

                // The cancellation callback sends cnpj and empresaId as null and includes
                // chaveAcesso.
                enviarRespostaBrivaDor(returnSat, numeroSessao, vendaId, null, null, urlRetorno, chaveAcesso, xml, operacao);
            }
            catch (Exception e)
            {
                Console.Write(e);

                Log.Logar("ComunicacaoSat - ERRO Message: " + e.Message);
                Log.Logar("ComunicacaoSat - ERRO InnerException: " + e.InnerException);
                Log.Logar("ComunicacaoSat - ERRO StackTrace: " + e.StackTrace);
            }
        }
    }
}
