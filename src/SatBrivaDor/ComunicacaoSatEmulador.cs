/*
 * Sends sales and cancellations to SAT.dll, letting the TipoEquipamentoSat setting decide how.
 * GERSAT and EPSON use the caller's activation code, while EMULADOR swaps in the
 * CodigoAtivacaoEmulador setting. The comparisons are exact and case-sensitive, so any other
 * value, including a differently cased one, skips the native call and forwards an empty reply. A
 * missing setting makes the Equals call throw NullReferenceException, which the catch logs, and
 * nothing is forwarded. The reply log is cut at 100 characters for a GERSAT or EPSON sale and at
 * 37 for the emulator, and it is not cut for a GERSAT or EPSON cancellation.
 */
using System;
using System.Configuration;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace SatBrivaDor
{
    class ComunicacaoSatEmulador : ComunicacaoSat
    {
        static readonly HttpClient client = new HttpClient();

        /// <summary>
        /// This uses the same SAT.dll file name as the Tanca class, resolved through the normal DLL
        /// search order.
        /// </summary>
        [DllImport("SAT.dll", EntryPoint = "EnviarDadosVenda", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr EnviarDadosVenda(IntPtr numeroSessao, [MarshalAs(UnmanagedType.LPStr)] string codigoDeAtivacao, [MarshalAs(UnmanagedType.LPStr)] string dadosVenda);

        [DllImport("SAT.dll", EntryPoint = "CancelarUltimaVenda", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr CancelarUltimaVenda(IntPtr numeroSessao, [MarshalAs(UnmanagedType.LPStr)] string codigoDeAtivacao, [MarshalAs(UnmanagedType.LPStr)] string chaveAcesso, [MarshalAs(UnmanagedType.LPStr)] string dadosVenda);

        public static void comunicarSat(string operacao, string xml, string codigoAtivacao, string numeroSessao, string vendaId, string cnpj, string empresaId, string urlRetorno)
        {
            // This is parsed before the try and before the equipment check, so a bad numeroSessao
            // throws to the caller even when the type matches no branch.
            var sessaoNumero = new IntPtr(int.Parse(numeroSessao));
            try
            {
                string tipoEquipamento = System.Configuration.ConfigurationManager.AppSettings.Get("TipoEquipamentoSat");
                Log.Logar("ComunicacaoSat - comunicarSat - Tipo Equipamento: " + tipoEquipamento);

                string sRetorno = "";

                // For example, TipoEquipamentoSat set to EPSON takes this branch with the caller's
                // codigoAtivacao, while a value of Emulador matches nothing.
                if (tipoEquipamento.Equals("GERSAT") || tipoEquipamento.Equals("EPSON"))
                {
                    IntPtr retornoSat = EnviarDadosVenda(sessaoNumero, codigoAtivacao, xml);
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
                }
                else if (tipoEquipamento.Equals("EMULADOR"))
                {
                    //codigoAtivacao fixo do emulador
                    codigoAtivacao = System.Configuration.ConfigurationManager.AppSettings.Get("CodigoAtivacaoEmulador");
                    // The caller's codigoAtivacao was overwritten just above, so the configured
                    // value is what reaches the library. If that key is missing, null is passed.
                    IntPtr retornoSat = EnviarDadosVenda(sessaoNumero, codigoAtivacao, xml);
                    sRetorno = Marshal.PtrToStringAnsi(retornoSat);
                    string retLog = "";
                    // The emulator reply is logged only up to 37 characters and is forwarded whole.
                    if (sRetorno.Length > 37)
                    {
                        retLog = sRetorno.Substring(0, 37);
                    }
                    else
                    {
                        retLog = sRetorno;
                    }
                    Log.Logar("ComunicacaoSat - comunicarSat - RetornoSat: " + retLog);
                }

                // This is called for every branch. With an unmatched equipment type, sRetorno is
                // still the empty string set above.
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

                // Here the session number is parsed inside each branch, so an unmatched type never
                // parses it, and a bad value is logged instead of thrown.
                if (tipoEquipamento.Equals("GERSAT") || tipoEquipamento.Equals("EPSON"))
                {
                    var sessaoNumero = new IntPtr(int.Parse(numeroSessao));
                    Log.Logar("ComunicacaoSat - comunicarSat - Inicio cancelamento: ");

                    IntPtr retornoSat = CancelarUltimaVenda(sessaoNumero, codigoAtivacao, chaveAcesso, xml);
                    sRetorno = Marshal.PtrToStringAnsi(retornoSat);

                    // GERSAT and EPSON cancellation replies are logged in full, with no cap.
                    Log.Logar("ComunicacaoSat - comunicarSatCancelamento - RetornoSat: " + sRetorno);

                }
                else if (tipoEquipamento.Equals("EMULADOR"))
                {
                    //codigoAtivacao fixo do emulador
                    codigoAtivacao = System.Configuration.ConfigurationManager.AppSettings.Get("CodigoAtivacaoEmulador");
                    var sessaoNumero = new IntPtr(int.Parse(numeroSessao));
                    IntPtr retornoSat = CancelarUltimaVenda(sessaoNumero, codigoAtivacao, chaveAcesso, xml);
                    sRetorno = Marshal.PtrToStringAnsi(retornoSat);
                    string retLog = "";
                    // For example, a 60-character emulator reply logs its first 37 characters and
                    // is forwarded whole.
                    if (sRetorno.Length > 37)
                    {
                        retLog = sRetorno.Substring(0, 37);
                    }
                    else
                    {
                        retLog = sRetorno;
                    }
                    Log.Logar("ComunicacaoSat - comunicarSatCancelamento - RetornoSat: " + retLog);
                }
                // This sends chaveAcesso with null cnpj and empresaId. As on the sale path, it
                // also runs with an empty reply when no branch matched.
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
