/*
 * Checks the registry copy and the library registration. Each test writes HKCU values in Mono's
 * XML layout through Execucao.Registro and runs the exe. It then checks the HKLM values that Rodar
 * parses, the console output, or the lines of registrations.log returned by Registros.
 */
using System.Collections.Generic;
using Xunit;

namespace Atualizar_Registro_Windows.Tests
{
    public class RegistroTests
    {
        [Fact]
        public void CopiaOsValoresDoPosParaHklmComoTexto()
        {
            var execucao = new Execucao();
            // Terminal is stored as int, but the expected HKLM entry is the string "42", so every
            // value is rewritten as text.
            execucao.Registro("BeltaroPOS-e", ("Default directory", "string", execucao.DiretorioPadrao), ("Terminal", "int", "42"), ("Loja", "string", "Centro"));

            var (saida, hklm) = execucao.Rodar();

            Assert.Contains("Pressione uma tecla para sair.....", saida);
            Assert.Equal(new Dictionary<string, (string, string)>
            {
                ["Default directory"] = ("string", execucao.DiretorioPadrao),
                ["Terminal"] = ("string", "42"),
                ["Loja"] = ("string", "Centro"),
            }, hklm);
        }

        [Fact]
        public void SemChaveNumericaCopiaAChaveBeltaroPos()
        {
            var execucao = new Execucao();
            // Only the key without the "-e" suffix exists here, and its values must still reach
            // HKLM.
            execucao.Registro("BeltaroPOS", ("Default directory", "string", execucao.DiretorioPadrao), ("Loja", "string", "Antiga"));

            var (_, hklm) = execucao.Rodar();

            Assert.Equal(new Dictionary<string, (string, string)>
            {
                ["Default directory"] = ("string", execucao.DiretorioPadrao),
                ["Loja"] = ("string", "Antiga"),
            }, hklm);
        }

        [Fact]
        public void SemNenhumaChaveAvisaQueOPosNaoFoiInstalado()
        {
            var execucao = new Execucao();

            var (saida, _) = execucao.Rodar();

            Assert.Contains("Ops! Você não instalou o POS.....", saida);
            Assert.Contains("Pressione uma tecla para sair.....", saida);
            // Registros polls for up to about 5 s (50 × 100 ms) because RegAsm isn't awaited. Even
            // without a POS key, exactly four registration lines are expected.
            Assert.Equal(4, execucao.Registros(4).Length);
        }

        [Fact]
        public void RegistraAsDuasDllsNaPastaShared()
        {
            var execucao = new Execucao();
            execucao.Registro("BeltaroPOS-e", ("Default directory", "string", execucao.DiretorioPadrao));

            execucao.Rodar();

            // Each library is unregistered before it is registered. The paths are relative to the
            // ProgramFiles working folder, and only the second RegAsm call passes /codebase.
            Assert.Equal(new[]
            {
                @"regsvr32.exe /u Common Files\Beltaro Sistemas\Shared\linxmobcomponents.dll",
                @"regsvr32.exe Common Files\Beltaro Sistemas\Shared\linxmobcomponents.dll",
                @"RegAsm.exe /u Common Files\Beltaro Sistemas\Shared\Beltaro.NFCe.FoxPro.dll",
                @"RegAsm.exe /codebase Common Files\Beltaro Sistemas\Shared\Beltaro.NFCe.FoxPro.dll",
            }, execucao.Registros(4));
        }
    }
}
