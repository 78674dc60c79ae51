using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Xunit;

namespace Atualizar_Registro_Windows.Tests
{
    // Lays out one run of the tool in a fresh temporary folder and starts it with mono, as a
    // user would: HKCU under Home, HKLM under Maquina, the POS under DiretorioPadrao,
    // ProgramFiles as the working folder and a copy of the exe with DllPagamento beside it.
    public class Execucao
    {
        static readonly string RaizProjeto = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", ".."));

        public readonly string Raiz = Directory.CreateTempSubdirectory().FullName;
        public string Home => Path.Combine(Raiz, "home");
        public string Maquina => Path.Combine(Raiz, "maquina");
        public string DiretorioPadrao => Path.Combine(Raiz, "pos");
        public string ProgramFiles => Path.Combine(Raiz, "pf");
        public string DllPagamento => Path.Combine(Raiz, "app", "DllPagamento");
        public string Shared => Path.Combine(ProgramFiles, "Common Files", "Beltaro Sistemas", "Shared");
        public string Modules => Path.Combine(DiretorioPadrao, "ServicePack", "Modules");

        public Execucao()
        {
            Directory.CreateDirectory(Maquina);
            Directory.CreateDirectory(Modules);
            File.WriteAllText(Path.Combine(DiretorioPadrao, "ServicePack", "PackInfo.bin"), "7.6.1.0");
            Directory.CreateDirectory(Shared);
            Directory.CreateDirectory(Path.Combine(DllPagamento, "NotaFiscalDll 7.6"));
            File.Copy(Path.Combine(RaizProjeto, "src", "bin", "Debug", "net48", "Atualizar_Registro_Windows.exe"), Path.Combine(Raiz, "app", "Atualizar_Registro_Windows.exe"));
            File.WriteAllText(Path.Combine(DllPagamento, "linxmobcomponents.dll"), "dll de pagamento");
            File.WriteAllText(Path.Combine(DllPagamento, "linxmobcomponents.tlb"), "tlb de pagamento");
            Compilar(Path.Combine(DllPagamento, "NotaFiscalDll 7.6", "Beltaro.NFCe.FoxPro.dll"), "7.6.1.0");
            File.WriteAllText(Path.Combine(DllPagamento, "NotaFiscalDll 7.6", "Beltaro.NFCe.FoxPro.tlb"), "tlb 7.6.1.0");
        }

        // A library whose FileVersionInfo gives versao.
        public void Compilar(string dll, string versao)
        {
            string fonte = Path.Combine(Raiz, "versao.cs");
            File.WriteAllText(fonte, "[assembly: System.Reflection.AssemblyFileVersion(\"" + versao + "\")]");
            using var mcs = Process.Start("mcs", new[] { "-target:library", "-out:" + dll, fonte });
            mcs.WaitForExit();
            Assert.Equal(0, mcs.ExitCode);
        }

        // Writes the values of HKCU\Software\Beltaro Sistemas\<chave> the way Mono keeps them.
        public void Registro(string chave, params (string Nome, string Tipo, string Valor)[] valores)
        {
            string pasta = Path.Combine(Home, ".mono", "registry", "CurrentUser", "software", "beltaro sistemas", chave.ToLowerInvariant());
            Directory.CreateDirectory(pasta);
            new XElement("values", valores.Select(v => new XElement("value", new XAttribute("name", v.Nome), new XAttribute("type", v.Tipo), v.Valor)))
                .Save(Path.Combine(pasta, "values.xml"));
        }

        // Runs the exe with empty standard input; hands back its output and the values of
        // HKLM\Software\Beltaro Sistemas\BeltaroPOS, name to (type, text).
        public (string Saida, Dictionary<string, (string Tipo, string Valor)> Hklm) Rodar()
        {
            var inicio = new ProcessStartInfo("mono", new[] { Path.Combine(Raiz, "app", "Atualizar_Registro_Windows.exe") })
            {
                WorkingDirectory = ProgramFiles,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            inicio.Environment["HOME"] = Home;
            inicio.Environment["MONO_REGISTRY_PATH"] = Maquina;
            inicio.Environment["MONO_IOMAP"] = "all";
            inicio.Environment["PATH"] = Path.Combine(RaizProjeto, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH");
            using var mono = Process.Start(inicio);
            mono.StandardInput.Close();
            var erros = mono.StandardError.ReadToEndAsync();
            var saida = mono.StandardOutput.ReadToEndAsync();
            if (!mono.WaitForExit(60000))
            {
                mono.Kill(true);
                Assert.Fail("mono não terminou em 60 s");
            }
            string valores = Path.Combine(Maquina, "LocalMachine", "software", "beltaro sistemas", "beltaropos", "values.xml");
            var hklm = File.Exists(valores)
                ? XDocument.Load(valores).Root.Elements("value").ToDictionary(v => (string)v.Attribute("name"), v => ((string)v.Attribute("type"), v.Value))
                : new Dictionary<string, (string, string)>();
            return (saida.Result + erros.Result, hklm);
        }

        // registrations.log; RegistrarNFCFoxPro doesn't wait for RegAsm, so this waits a few
        // seconds at most for the given number of lines.
        public string[] Registros(int linhas)
        {
            string log = Path.Combine(ProgramFiles, "registrations.log");
            for (int i = 0; i < 50 && (!File.Exists(log) || File.ReadAllLines(log).Length < linhas); i++)
                Thread.Sleep(100);
            return File.Exists(log) ? File.ReadAllLines(log) : new string[0];
        }
    }
}
