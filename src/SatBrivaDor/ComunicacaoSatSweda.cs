/*
 * Sends a sale or a cancellation to the native library and forwards whatever text it returns to
 * ComunicacaoSat.enviarRespostaBrivaDor, together with the caller's sale identifiers. Both methods
 * log the TipoEquipamentoSat setting but do not branch on it. The native reply pointer is read as
 * ANSI text, and only the logged copy of a sale reply is shortened. Exceptions inside the try end
 * at the catch, so the method then returns normally whether or not the reply was forwarded.
 */
using System;
using System.Configuration;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace SatBrivaDor
{
    /// <summary>
    /// Sweda flavour bound to SATDLL.dll.
    /// </summary>
    class ComunicacaoSatSweda : ComunicacaoSat
    {
        static readonly HttpClient client = new HttpClient();

        /// <summary>
        /// Cdecl and LPStr must match the export's signature. Strings go as null-terminated ANSI
        /// buffers.
        /// </summary>
        [DllImport("SATDLL.dll", EntryPoint = "EnviarDadosVenda", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr EnviarDadosVenda(IntPtr numeroSessao, [MarshalAs(UnmanagedType.LPStr)] string codigoDeAtivacao, [MarshalAs(UnmanagedType.LPStr)] string dadosVenda);

        [DllImport("SATDLL.dll", EntryPoint = "CancelarUltimaVenda", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr CancelarUltimaVenda(IntPtr numeroSessao, [MarshalAs(UnmanagedType.LPStr)] string codigoDeAtivacao, [MarshalAs(UnmanagedType.LPStr)] string chaveAcesso, [MarshalAs(UnmanagedType.LPStr)] string dadosVenda);

        public static void comunicarSat(string operacao, string xml, string codigoAtivacao, string numeroSessao, string vendaId, string cnpj, string empresaId, string urlRetorno)
        {
            // int.Parse runs outside the try, so a bad session number escapes to the caller. The
            // cancellation method parses inside its try instead.
            var sessaoNumero = new IntPtr(int.Parse(numeroSessao));
            try
            {
                string tipoEquipamento = System.Configuration.ConfigurationManager.AppSettings.Get("TipoEquipamentoSat");
                Log.Logar("ComunicacaoSat - comunicarSat - Tipo Equipamento: " + tipoEquipamento);

                string sRetorno = "";

                IntPtr retornoSat = EnviarDadosVenda(sessaoNumero, codigoAtivacao, xml);
                // A zero pointer becomes null, and the Length check then throws into the catch, so
                // no reply is forwarded.
                sRetorno = Marshal.PtrToStringAnsi(retornoSat);
                string retLog = "";
                if (sRetorno.Length > 100)
                {
                    retLog = sRetorno.Substring(0, 100);
                }
                else
                {
                    retLog = sRetorno;
                }
                Log.Logar("ComunicacaoSat - comunicarSat - RetornoSat: " + retLog);

                // This forwards the original numeroSessao string and the unmodified XML along with
                // the full reply. chaveAcesso is null for a sale.
                ComunicacaoSat.enviarRespostaBrivaDor(sRetorno, numeroSessao, vendaId, cnpj, empresaId, urlRetorno, null, xml, operacao);
            }
            catch (System.Exception e)
            {
                Console.Write(e);
                Log.Logar("ComunicacaoSat - ERRO Message: " + e.Message);
                Log.Logar("ComunicacaoSat - ERRO InnerException: " + e.InnerException);
                Log.Logar("ComunicacaoSat - ERRO StackTrace: " + e.StackTrace);
            }
        }

        public static void comunicarSatCancelamento(string operacao, string xml, string codigoAtivacao, string numeroSessao, string vendaId, string chaveAcesso, string urlRetorno)
        {
            try
            {
                string tipoEquipamento = System.Configuration.ConfigurationManager.AppSettings.Get("TipoEquipamentoSat");
                Log.Logar("ComunicacaoSat - comunicarSat - Tipo Equipamento: " + tipoEquipamento);

                string sRetorno = "";

                var sessaoNumero = new IntPtr(int.Parse(numeroSessao));
                Log.Logar("ComunicacaoSat - comunicarSat - Inicio cancelamento: ");

                IntPtr retornoSat = CancelarUltimaVenda(sessaoNumero, codigoAtivacao, chaveAcesso, xml);
                sRetorno = Marshal.PtrToStringAnsi(retornoSat);
                // The cancellation reply is logged without any length cap.
                Log.Logar("ComunicacaoSat - comunicarSatCancelamento - RetornoSat: " + sRetorno);

                // For a cancellation, cnpj and empresaId are null and chaveAcesso is forwarded.
                ComunicacaoSat.enviarRespostaBrivaDor(sRetorno, numeroSessao, vendaId, null, null, urlRetorno, chaveAcesso, xml, operacao);
            }
            catch (System.Exception e)
            {
                Console.Write(e);
                Log.Logar("ComunicacaoSat - ERRO Message: " + e.Message);
                Log.Logar("ComunicacaoSat - ERRO InnerException: " + e.InnerException);
                Log.Logar("ComunicacaoSat - ERRO StackTrace: " + e.StackTrace);
            }
        }
    }


}
