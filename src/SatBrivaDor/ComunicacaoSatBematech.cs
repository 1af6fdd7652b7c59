/*
 * Hands a sale XML or a cancellation to the native SAT library and passes the returned text on
 * with the caller's identifiers. Both public methods read and log the TipoEquipamentoSat setting
 * without branching on it, turn numeroSessao into an IntPtr, call the native export, decode the
 * returned pointer as ANSI text, log it and forward it. The sale passes null for chaveAcesso, and
 * the cancellation passes null for cnpj and empresaId. Failures inside the try are logged and not
 * rethrown, so callers get no signal of them.
 */
using System;
using System.Configuration;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace SatBrivaDor
{
    /// <summary>
    /// Sends a sale or a cancellation through BemaSAT32.dll and forwards the device's full reply to
    /// the back-office through ComunicacaoSat.enviarRespostaBrivaDor.
    /// </summary>
    class ComunicacaoSatBematech : ComunicacaoSat
    {
        static readonly HttpClient client = new HttpClient();

        /// <summary>
        /// Cdecl must match how the library exports the function, or the stack is left unbalanced
        /// after the call. LPStr sends each string as a null-terminated ANSI buffer, so characters
        /// outside the system code page do not arrive intact.
        /// </summary>
        [DllImport("BemaSAT32.dll", EntryPoint = "EnviarDadosVenda", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr EnviarDadosVenda(IntPtr numeroSessao, [MarshalAs(UnmanagedType.LPStr)] string codigoDeAtivacao, [MarshalAs(UnmanagedType.LPStr)] string dadosVenda);

        [DllImport("BemaSAT32.dll", EntryPoint = "CancelarUltimaVenda", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr CancelarUltimaVenda(IntPtr numeroSessao, [MarshalAs(UnmanagedType.LPStr)] string codigoDeAtivacao, [MarshalAs(UnmanagedType.LPStr)] string chaveAcesso, [MarshalAs(UnmanagedType.LPStr)] string dadosVenda);

        public static void ComunicarSat(string operacao, string xml, string codigoAtivacao, string numeroSessao, string vendaId, string cnpj, string empresaId, string urlRetorno)
        {
            // This is parsed before the try, so a non-numeric or out-of-range numeroSessao throws
            // FormatException or OverflowException straight to the caller, unlike the cancellation
            // path.
            var sessaoNumero = new IntPtr(int.Parse(numeroSessao));
            try
            {
                string tipoEquipamento = System.Configuration.ConfigurationManager.AppSettings.Get("TipoEquipamentoSat");
                Log.Logar("ComunicacaoSat - comunicarSat - Tipo Equipamento: " + tipoEquipamento);

                string sRetorno = "";

                // The library is loaded on this first call. A missing DLL or export raises an
                // exception here, which the catch below logs.
                IntPtr retornoSat = EnviarDadosVenda(sessaoNumero, codigoAtivacao, xml);
                // PtrToStringAnsi returns null for a zero pointer, and the Length check below
                // would then throw into the catch, so nothing is forwarded.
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

        public static void ComunicarSatCancelamento(string operacao, string xml, string codigoAtivacao, string numeroSessao, string vendaId, string chaveAcesso, string urlRetorno)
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

                Log.Logar("ComunicacaoSat - comunicarSatCancelamento - RetornoSat: " + sRetorno);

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
