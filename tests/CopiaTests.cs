using System.IO;
using Xunit;

namespace Atualizar_Registro_Windows.Tests
{
    public class CopiaTests
    {
        /// <summary>
        /// A missing destination makes ReadAllBytes throw, which fails the test just like differing
        /// bytes.
        /// </summary>
        static void Igual(string origem, string destino) => Assert.Equal(File.ReadAllBytes(origem), File.ReadAllBytes(destino));

        [Fact]
        public void CopiaAVersaoDoPackInfoEOPagamentoParaSharedEModules()
        {
            var execucao = new Execucao();
            // The trailing space after the directory tests the lookup, because the assertions look
            // in Modules under the path without that space.
            execucao.Registro("BeltaroPOS-e", ("Default directory", "string", execucao.DiretorioPadrao + " "));

            execucao.Rodar();

            foreach (var destino in new[] { execucao.Shared, execucao.Modules })
            {
                foreach (var arquivo in new[] { "Beltaro.NFCe.FoxPro.dll", "Beltaro.NFCe.FoxPro.tlb" })
                    Igual(Path.Combine(execucao.DllPagamento, "NotaFiscalDll 7.6", arquivo), Path.Combine(destino, arquivo));
                foreach (var arquivo in new[] { "linxmobcomponents.dll", "linxmobcomponents.tlb" })
                    Igual(Path.Combine(execucao.DllPagamento, arquivo), Path.Combine(destino, arquivo));
            }
        }

        [Fact]
        public void FazBackupDaVersaoAntigaENaoRebaixaAVersaoMaisNova()
        {
            var execucao = new Execucao();
            execucao.Registro("BeltaroPOS-e", ("Default directory", "string", execucao.DiretorioPadrao));
            execucao.Compilar(Path.Combine(execucao.Shared, "Beltaro.NFCe.FoxPro.dll"), "7.6.0.0");
            File.WriteAllText(Path.Combine(execucao.Shared, "Beltaro.NFCe.FoxPro.tlb"), "tlb 7.6.0.0");
            execucao.Compilar(Path.Combine(execucao.Modules, "Beltaro.NFCe.FoxPro.dll"), "7.6.2.0");
            // The bytes are read before the run because Rodar replaces the Shared copy.
            var antiga = File.ReadAllBytes(Path.Combine(execucao.Shared, "Beltaro.NFCe.FoxPro.dll"));
            var maisNova = File.ReadAllBytes(Path.Combine(execucao.Modules, "Beltaro.NFCe.FoxPro.dll"));

            execucao.Rodar();

            string backup = Path.Combine(execucao.Shared, "Backup");
            // The replaced Shared pair must reach Shared\Backup unchanged.
            Assert.Equal(antiga, File.ReadAllBytes(Path.Combine(backup, "Beltaro.NFCe.FoxPro.dll")));
            Assert.Equal("tlb 7.6.0.0", File.ReadAllText(Path.Combine(backup, "Beltaro.NFCe.FoxPro.tlb")));
            foreach (var arquivo in new[] { "Beltaro.NFCe.FoxPro.dll", "Beltaro.NFCe.FoxPro.tlb" })
                Igual(Path.Combine(execucao.DllPagamento, "NotaFiscalDll 7.6", arquivo), Path.Combine(execucao.Shared, arquivo));
            Assert.Equal(maisNova, File.ReadAllBytes(Path.Combine(execucao.Modules, "Beltaro.NFCe.FoxPro.dll")));
        }

        [Fact]
        public void VersaoSemPastaNoServidorCopiaSoOPagamento()
        {
            var execucao = new Execucao();
            execucao.Registro("BeltaroPOS-e", ("Default directory", "string", execucao.DiretorioPadrao));
            File.WriteAllText(Path.Combine(execucao.DiretorioPadrao, "ServicePack", "PackInfo.bin"), "8.0.1.0");

            execucao.Rodar();

            foreach (var destino in new[] { execucao.Shared, execucao.Modules })
            {
                // Neither note-fiscal file may appear, yet the payment pair is still copied to
                // both destinations.
                Assert.False(File.Exists(Path.Combine(destino, "Beltaro.NFCe.FoxPro.dll")));
                Assert.False(File.Exists(Path.Combine(destino, "Beltaro.NFCe.FoxPro.tlb")));
                Igual(Path.Combine(execucao.DllPagamento, "linxmobcomponents.dll"), Path.Combine(destino, "linxmobcomponents.dll"));
                Igual(Path.Combine(execucao.DllPagamento, "linxmobcomponents.tlb"), Path.Combine(destino, "linxmobcomponents.tlb"));
            }
        }
    }
}
