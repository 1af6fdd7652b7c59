/*
 * Runs the same sale and cancellation flow as the other SAT classes, bound by file name to
 * dllsat.dll, so Windows resolves it through the normal DLL search order. Each method logs the
 * TipoEquipamentoSat setting without acting on it, calls the native export with the session
 * number, activation code and XML, reads the reply as ANSI text and hands it unchanged to
 * ComunicacaoSat.enviarRespostaBrivaDor. Exceptions raised inside the try are written to the
 * console and the log and are not rethrown.
 */
using System;
using System.Configuration;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace SatBrivaDor
{
    class ComunicacaoSatDimep : ComunicacaoSat
    {
        static readonly HttpClient client = new HttpClient();

        /// <summary>
        /// Entry point names are matched exactly in the DLL, and the IntPtr carries the session
        /// number as a pointer-sized integer.
        /// </summary>
        [DllImport("dllsat.dll", EntryPoint = "EnviarDadosVenda", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr EnviarDadosVenda(IntPtr numeroSessao, [MarshalAs(UnmanagedType.LPStr)] string codigoDeAtivacao, [MarshalAs(UnmanagedType.LPStr)] string dadosVenda);

        [DllImport("dllsat.dll", EntryPoint = "CancelarUltimaVenda", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr CancelarUltimaVenda(IntPtr numeroSessao, [MarshalAs(UnmanagedType.LPStr)] string codigoDeAtivacao, [MarshalAs(UnmanagedType.LPStr)] string chaveAcesso, [MarshalAs(UnmanagedType.LPStr)] string dadosVenda);

        /// <summary>
        /// The name is lowercase, unlike in the Bematech and Tanca classes, so callers must use
        /// this exact casing.
        /// </summary>
        public static void comunicarSat(string operacao, string xml, string codigoAtivacao, string numeroSessao, string vendaId, string cnpj, string empresaId, string urlRetorno)
        {
            // This is outside the try. A bad numeroSessao reaches the caller as FormatException or
            // OverflowException, and no native call is made.
            var sessaoNumero = new IntPtr(int.Parse(numeroSessao));
            try
            {
                string tipoEquipamento = System.Configuration.ConfigurationManager.AppSettings.Get("TipoEquipamentoSat");
                Log.Logar("ComunicacaoSat - comunicarSat - Tipo Equipamento: " + tipoEquipamento);

                string sRetorno = "";

                IntPtr retornoSat = EnviarDadosVenda(sessaoNumero, codigoAtivacao, xml);
                sRetorno = Marshal.PtrToStringAnsi(retornoSat);
                string retLog = "";
                // The log is capped at 100 characters, while the complete reply goes to
                // enviarRespostaBrivaDor.
                if (sRetorno.Length > 100)
                {
                    // For example, a 250-character reply logs its first 100 characters. The guard
                    // keeps Substring from throwing on shorter replies.
                    retLog = sRetorno.Substring(0, 100);
                }
                else
                {
                    retLog = sRetorno;
                }
                Log.Logar("ComunicacaoSat - comunicarSat - RetornoSat: " + retLog);

                // On the sale path chaveAcesso is null, and the raw numeroSessao string, not the
                // IntPtr, is forwarded.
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

                // This is inside the try, so a bad session number on cancellation is only logged
                // and nothing is forwarded.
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
