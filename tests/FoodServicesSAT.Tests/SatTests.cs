/*
 * Drives the SAT dispatch end to end. Messages go over the fixture's WebSocket client or straight
 * to Server.ProcessarDados, and the test then checks the form the back-office receives and the
 * day's log. A message is fields joined by "|||": pdv, then the operation (EM for a sale, CN for a
 * cancellation), the XML, a fixed value, the session number and the sale id. A sale then adds the
 * CNPJ and company id, and a cancellation adds the access key. The return URL comes last. Session
 * numbers come from one static counter, so tests do not reuse them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using SatBrivaDor;
using Xunit;

namespace FoodServicesSAT.Tests
{
    [Collection("Programa")]
    public class SatTests
    {
        private const string Xml = "<CFe><infCFe versaoDadosEnt=\"0.07\"/></CFe>";
        private const string Chave = "CFe35200911222333000181590000000000011234567890";
        /// <summary>
        /// The counter starts at a random value from 100000 to 899999 on each run, and NovaSessao
        /// increments it first, so a start of 500000 gives "500001".
        /// </summary>
        private static int ultimaSessao = new Random().Next(100000, 900000);
        private readonly ProgramaFixture programa;

        public SatTests(ProgramaFixture programa)
        {
            this.programa = programa;
        }

        private static string NovaSessao()
        {
            return (++ultimaSessao).ToString();
        }

        private string Venda(string sessao)
        {
            // A sale message has 9 fields and ends with the fixture's return URL, so the answer
            // reaches its back-office.
            return "pdv|||EM|||" + Xml + "|||123456789|||" + sessao + "|||42|||11222333000181|||7|||" + programa.UrlRetorno;
        }

        private string Cancelamento(string sessao)
        {
            // A cancellation message has 8 fields, with the key in place of the CNPJ and company
            // id.
            return "pdv|||CN|||<CFeCanc/>|||123456789|||" + sessao + "|||42|||" + Chave + "|||" + programa.UrlRetorno;
        }

        [Fact]
        public void VendaChegaAoSatEARespostaAoBackOffice()
        {
            var sessao = NovaSessao();
            programa.Cliente.Send(Venda(sessao));

            var resposta = programa.ProximaResposta();
            Assert.Equal("EM", resposta["operacao"]);
            Assert.Equal(sessao, resposta["numeroSessao"]);
            Assert.Equal("42", resposta["vendaId"]);
            Assert.Equal("11222333000181", resposta["cnpj"]);
            Assert.Equal("7", resposta["empresaId"]);
            Assert.Equal(Xml, resposta["xmlEnvio"]);
            Assert.Equal("", resposta["chaveAcesso"]);
            // The expected answer is the session, code 06000, a message, empty fields and the
            // Base64 of the sent XML's ASCII bytes, e.g. "500001|06000|0000|Emitido com
            // sucesso|||" followed by that Base64.
            Assert.Equal(sessao + "|06000|0000|Emitido com sucesso|||" + Convert.ToBase64String(Encoding.ASCII.GetBytes(Xml)), resposta["respostaSat"]);
            // The log shows *** for the token before the session and lists the rest of the tokens
            // in order.
            Assert.Contains("Server - tokens: ***, " + sessao + ", 42, 11222333000181, 7", ProgramaFixture.LerLog());

            // Posting to a return URL on port 1 fails. The next sale must still reach the
            // back-office, and the failure must appear in the log.
            programa.Cliente.Send(Venda(NovaSessao()).Replace(programa.UrlRetorno, "127.0.0.1:1/retorno"));
            programa.Cliente.Send(Venda(NovaSessao()));
            programa.ProximaResposta();
            Assert.Contains("ComunicacaoSat - enviarRespostaBrivaDor - ERRO Message: ", ProgramaFixture.LerLog());
        }

        [Fact]
        public void CancelamentoChegaAoSatEARespostaAoBackOfficeSemCnpj()
        {
            var sessao = NovaSessao();
            programa.Cliente.Send(Cancelamento(sessao));

            var resposta = programa.ProximaResposta();
            Assert.Equal("CN", resposta["operacao"]);
            Assert.Equal(sessao, resposta["numeroSessao"]);
            Assert.Equal(Chave, resposta["chaveAcesso"]);
            // A cancellation carries no CNPJ or company id, so both are posted empty.
            Assert.Equal("", resposta["cnpj"]);
            Assert.Equal("", resposta["empresaId"]);
            // The answer begins with code 07000 and ends with the key.
            Assert.StartsWith(sessao + "|07000|", resposta["respostaSat"]);
            Assert.EndsWith("|" + Chave, resposta["respostaSat"]);
        }

        [Fact]
        public void SessaoRepetidaNaoEEnviadaDeNovoMasVendaECancelamentoTemListasProprias()
        {
            var sessao = NovaSessao();
            var seguinte = NovaSessao();
            programa.Cliente.Send(Venda(sessao));
            // A repeated session is not posted again, but a cancellation of that session is,
            // because sales and cancellations keep separate lists. Answers must arrive in the
            // order sent.
            programa.Cliente.Send(Venda(sessao));
            programa.Cliente.Send(Cancelamento(sessao));
            programa.Cliente.Send(Cancelamento(sessao));
            programa.Cliente.Send(Venda(seguinte));

            foreach (var esperada in new[] { "EM " + sessao, "CN " + sessao, "EM " + seguinte })
            {
                var resposta = programa.ProximaResposta();
                Assert.Equal(esperada, resposta["operacao"] + " " + resposta["numeroSessao"]);
            }
            Assert.Contains("Server - Requisição duplicada - " + sessao, ProgramaFixture.LerLog());
        }

        [Fact]
        public void SessaoNaoNumericaELogadaNadaEEnviadoEOServicoContinua()
        {
            var seguinte = NovaSessao();
            // Both errors are logged, one by ComunicacaoSat and one by WebSocketSat. Neither posts
            // anything, so the first answer taken is the valid sale's.
            programa.Cliente.Send(Cancelamento("abc"));
            programa.Cliente.Send(Venda("xyz"));
            programa.Cliente.Send(Venda(seguinte));

            Assert.Equal(seguinte, programa.ProximaResposta()["numeroSessao"]);
            var log = ProgramaFixture.LerLog();
            Assert.Contains("ComunicacaoSat - ERRO Message: ", log);
            Assert.Contains("WebSocketSat - ERRO Message: ", log);
        }

        [Fact]
        public void MesmaSessaoEmVariasConexoesAoMesmoTempoEEnviadaUmaVez()
        {
            // After a long day the list holds many sessions, and the duplicate check takes as long.
            var lista = (List<string>)typeof(Server).GetField("listaNumeroSessao", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            // The "dia" entries never match a numeric session; they only lengthen the scan.
            for (var dia = 0; dia < 200000; dia++)
            {
                lista.Add("dia" + dia);
            }
            var sessoes = new string[10];
            for (var rodada = 0; rodada < sessoes.Length; rodada++)
            {
                sessoes[rodada] = NovaSessao();
            }
            // Eight threads meet at the barrier before each of the 10 sessions, so each session is
            // submitted by 8 callers at once. The test expects exactly 10 answers, not up to 80.
            var largada = new Barrier(8);
            var conexoes = new Thread[8];
            for (var i = 0; i < conexoes.Length; i++)
            {
                conexoes[i] = new Thread(() =>
                {
                    foreach (var sessao in sessoes)
                    {
                        largada.SignalAndWait();
                        Server.ProcessarDados(Venda(sessao));
                    }
                });
                conexoes[i].Start();
            }
            foreach (var conexao in conexoes)
            {
                conexao.Join();
            }

            // Each post is recorded before the back-office answers it, so all of them are here now.
            var enviadas = 0;
            while (programa.Respostas.TryTake(out _))
            {
                enviadas++;
            }
            Assert.Equal(sessoes.Length, enviadas);
        }

        [Theory]
        [InlineData("ELGIN2")]
        [InlineData("GERSAT")]
        [InlineData("EPSON")]
        [InlineData("SWEDA")]
        [InlineData("DIMEP")]
        [InlineData("TANCA")]
        [InlineData("BEMATECH")]
        [InlineData("EMULADOR")]
        public void CadaTipoEquipamentoChegaAoSeuSatEAoBackOffice(string tipo)
        {
            // Mono reads appSettings once a process, so each type runs the dispatch in a domain of its own, as after a restart.
            var configuracao = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FoodServicesSAT-" + tipo + ".config");
            // The copy replaces each quoted "EMULADOR" in the current config file with the type
            // under test, so the new domain reads e.g. "EPSON".
            File.WriteAllText(configuracao, File.ReadAllText(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile).Replace("\"EMULADOR\"", "\"" + tipo + "\""));
            var dominio = AppDomain.CreateDomain(tipo, null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = configuracao });
            var sessao = NovaSessao();
            // The message crosses into the new domain through SetData. Despachar is static, so
            // DoCallBack needs no instance of this class there.
            dominio.SetData("mensagem", Venda(sessao));
            dominio.DoCallBack(Despachar);
            AppDomain.Unload(dominio);

            // Each equipment type must answer a sale with code 06000 and log its own type.
            Assert.StartsWith(sessao + "|06000|", programa.ProximaResposta()["respostaSat"]);
            Assert.Contains("Tipo Equipamento: " + tipo, ProgramaFixture.LerLog());
        }

        private static void Despachar()
        {
            Server.ProcessarDados((string)AppDomain.CurrentDomain.GetData("mensagem"));
        }
    }
}
