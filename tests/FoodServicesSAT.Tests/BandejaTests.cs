/*
 * Checks the tray menu, the log header, the WebSocket endpoint, the Informações dialog and the
 * Sair exit. All of them run on the shared ProgramaFixture in the "Programa" collection, whose
 * tests never run in parallel.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using SatBrivaDor;
using WebSocketSharp;
using Xunit;

namespace FoodServicesSAT.Tests
{
    [Collection("Programa")]
    public class BandejaTests
    {
        private readonly ProgramaFixture programa;

        public BandejaTests(ProgramaFixture programa)
        {
            this.programa = programa;
        }

        [Fact]
        public void InicioMostraOMenuReiniciaOLogEAceitaWebSocketEmSat()
        {
            var menu = ProgramaFixture.Menu(programa.Contexto);

            // Order matters: the version comes first, then Informações at index 1 and Sair at
            // index 2, the indexes that other tests click.
            Assert.Equal(new[] { "Versão: " + typeof(SatBrivaDorContext).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>().InformationalVersion, "Informações", "Sair" }, menu.Cast<MenuItem>().Select(item => item.Text));
            // The day's log must start with the startup header, not merely contain it.
            Assert.StartsWith(Environment.NewLine + "Inicio do Log" + Environment.NewLine, ProgramaFixture.LerLog());
            using (var cliente = new WebSocket("ws://127.0.0.1:3000/sat"))
            {
                cliente.Connect();
                Assert.Equal(WebSocketState.Open, cliente.ReadyState);
            }
        }

        [Fact]
        public void InformacoesAbreAJanelaComOTipoDoEquipamentoEDepoisSoAFoca()
        {
            var informacoes = ProgramaFixture.Menu(programa.Contexto)[1];
            // The click blocks while the dialog is open, so it runs on a background thread while
            // the loop polls up to 100 times at 100 ms, about 10 s, for a visible window.
            var clique = new Thread(informacoes.PerformClick) { IsBackground = true };
            clique.Start();

            Configuration janela = null;
            for (var tentativa = 0; tentativa < 100 && janela == null; tentativa++)
            {
                Thread.Sleep(100);
                janela = Application.OpenForms.OfType<Configuration>().FirstOrDefault(f => f.Visible);
            }

            Assert.NotNull(janela);
            Assert.Equal("Informações", janela.Text);
            Assert.Equal(System.Configuration.ConfigurationManager.AppSettings.Get("TipoEquipamentoSat"), janela.Controls["textBoxTipoEquipamento"].Text);

            // A second click must return at once and leave the first one running. Closing the
            // window through Invoke runs the close on the window's thread, and the first click
            // must then end within 10 s.
            informacoes.PerformClick();
            Assert.True(clique.IsAlive);

            janela.Invoke(new Action(janela.Close));
            Assert.True(clique.Join(10000));
        }

        [Fact]
        public void SairEncerraOPrograma()
        {
            // The fixture runs Sair in a separate process, which must exit with code 0 before it
            // prints its marker.
            Assert.Equal(0, programa.CodigoDoSair);
            Assert.DoesNotContain("o programa continuou depois de Sair", programa.SaidaDoSair);
        }
    }
}
