/*
 * Sends sales and cancellations to a SAT device through the library loaded from the fixed path
 * C:\dllsat.dll, then forwards the device's reply to ComunicacaoSat.enviarRespostaBrivaDor.
 * Because the path is absolute, the DLL search order is not used and the file must sit at that
 * location. Both methods log the configured equipment type, convert numeroSessao, call the export
 * and forward the reply. They differ in which identifiers they pass.
 */
using System;
using System.Configuration;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace SatBrivaDor
{
    class ComunicacaoSatElgin2 : ComunicacaoSat
    {
        static readonly HttpClient client = new HttpClient();

        /// <summary>
        /// If the library moves, both import attributes must change together.
        /// </summary>
        [DllImport(@"C:\dllsat.dll", EntryPoint = "EnviarDadosVenda", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr EnviarDadosVenda(IntPtr numeroSessao, [MarshalAs(UnmanagedType.LPStr)] string codigoDeAtivacao, [MarshalAs(UnmanagedType.LPStr)] string dadosVenda);

        [DllImport(@"C:\dllsat.dll", EntryPoint = "CancelarUltimaVenda", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr CancelarUltimaVenda(IntPtr numeroSessao, [MarshalAs(UnmanagedType.LPStr)] string codigoDeAtivacao, [MarshalAs(UnmanagedType.LPStr)] string chaveAcesso, [MarshalAs(UnmanagedType.LPStr)] string dadosVenda);

        public static void comunicarSat(string operacao, string xml, string codigoAtivacao, string numeroSessao, string vendaId, string cnpj, string empresaId, string urlRetorno)
        {
            var sessaoNumero = new IntPtr(int.Parse(numeroSessao));
            try
            {
                // This is read only for the log line. A missing key gives null, which concatenates
                // as an empty string.
                string tipoEquipamento = System.Configuration.ConfigurationManager.AppSettings.Get("TipoEquipamentoSat");
                Log.Logar("ComunicacaoSat - comunicarSat - Tipo Equipamento: " + tipoEquipamento);

                string sRetorno = "";

                IntPtr retornoSat = EnviarDadosVenda(sessaoNumero, codigoAtivacao, xml);
                sRetorno = Marshal.PtrToStringAnsi(retornoSat);
                string retLog = "";
                // This caps only the logged copy. A reply of exactly 100 characters is logged
                // whole.
                if (sRetorno.Length > 100)
                {
                    retLog = sRetorno.Substring(0, 100);
                }
                else
                {
                    retLog = sRetorno;
                }
                Log.Logar("ComunicacaoSat - comunicarSat - RetornoSat: " + retLog);

                // This is reached only when the native call and the string conversion succeed. Any
                // exception above skips it.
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

                // numeroSessao is parsed inside the try here, so a bad value is logged rather than
                // thrown.
                var sessaoNumero = new IntPtr(int.Parse(numeroSessao));
                Log.Logar("ComunicacaoSat - comunicarSat - Inicio cancelamento: ");

                IntPtr retornoSat = CancelarUltimaVenda(sessaoNumero, codigoAtivacao, chaveAcesso, xml);
                // Unlike the sale path, the cancellation reply is logged in full with no length
                // cap.
                sRetorno = Marshal.PtrToStringAnsi(retornoSat);
                Log.Logar("ComunicacaoSat - comunicarSatCancelamento - RetornoSat: " + sRetorno);

                // The cancellation forwards chaveAcesso and passes null for cnpj and empresaId.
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
