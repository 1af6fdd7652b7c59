/*
 * Sends sales and cancellations to SAT.dll and forwards the library's reply to
 * ComunicacaoSat.enviarRespostaBrivaDor. Each method reads and logs TipoEquipamentoSat without
 * branching on it, converts the session number to an IntPtr, calls the native export, decodes the
 * returned pointer as ANSI text and forwards it with the caller's identifiers. The method names
 * start with a capital letter here, as in the Bematech class, so calls must match that casing.
 * Exceptions inside the try are logged and dropped.
 */
using System;
using System.Configuration;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace SatBrivaDor
{
    class ComunicacaoSatTanca : ComunicacaoSat
    {
        static readonly HttpClient client = new HttpClient();

        /// <summary>
        /// The file name SAT.dll is resolved through the DLL search order at the first call, not at
        /// startup.
        /// </summary>
        [DllImport("SAT.dll", EntryPoint = "EnviarDadosVenda", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr EnviarDadosVenda(IntPtr numeroSessao, [MarshalAs(UnmanagedType.LPStr)] string codigoDeAtivacao, [MarshalAs(UnmanagedType.LPStr)] string dadosVenda);

        [DllImport("SAT.dll", EntryPoint = "CancelarUltimaVenda", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr CancelarUltimaVenda(IntPtr numeroSessao, [MarshalAs(UnmanagedType.LPStr)] string codigoDeAtivacao, [MarshalAs(UnmanagedType.LPStr)] string chaveAcesso, [MarshalAs(UnmanagedType.LPStr)] string dadosVenda);

        /// <summary>
        /// A bad numeroSessao throws to the caller, since it is parsed before the try.
        /// </summary>
        public static void ComunicarSat(string operacao, string xml, string codigoAtivacao, string numeroSessao, string vendaId, string cnpj, string empresaId, string urlRetorno)
        {
            var sessaoNumero = new IntPtr(int.Parse(numeroSessao));
            try
            {
                // This is only logged, and no branch here depends on this value.
                string tipoEquipamento = System.Configuration.ConfigurationManager.AppSettings.Get("TipoEquipamentoSat");
                Log.Logar("ComunicacaoSat - comunicarSat - Tipo Equipamento: " + tipoEquipamento);

                string sRetorno = "";

                IntPtr retornoSat = EnviarDadosVenda(sessaoNumero, codigoAtivacao, xml);
                // PtrToStringAnsi copies bytes up to the first zero byte. A zero pointer yields
                // null, which makes the Length check throw into the catch.
                sRetorno = Marshal.PtrToStringAnsi(retornoSat);
                string retLog = "";
                // Only the log is cut to 100 characters. The whole reply is forwarded.
                if (sRetorno.Length > 100)
                {
                    retLog = sRetorno.Substring(0, 100);
                }
                else
                {
                    retLog = sRetorno;
                }
                Log.Logar("ComunicacaoSat - comunicarSat - RetornoSat: " + retLog);

                // The sale path passes null for chaveAcesso, and the full reply and the raw
                // numeroSessao string are forwarded.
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

                // This is parsed inside the try, so on cancellation a bad numeroSessao is logged
                // instead of thrown.
                var sessaoNumero = new IntPtr(int.Parse(numeroSessao));
                Log.Logar("ComunicacaoSat - comunicarSat - Inicio cancelamento: ");

                IntPtr retornoSat = CancelarUltimaVenda(sessaoNumero, codigoAtivacao, chaveAcesso, xml);
                sRetorno = Marshal.PtrToStringAnsi(retornoSat);
                // The cancellation reply is logged in full.
                Log.Logar("ComunicacaoSat - comunicarSatCancelamento - RetornoSat: " + sRetorno);

                // This passes chaveAcesso and null for cnpj and empresaId. If the native call or
                // the parse threw, this is skipped.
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
