using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32;

namespace Atualizar_Registro_Windows
{
    class Program
    {
        public static string DefaultDirectory { get; set; }

        static void Main(string[] args)
        {
            Console.WriteLine("Atualizando registros.....");

            //Obtém as variáveis do PosConfiguracao

            string ConfiguracoesAuxiliaresPathPOSConfiguracao = @"Software\Beltaro Sistemas\BeltaroPOS";
            string ConfiguracoesAuxiliaresPathPOSConfiguracaoNumerica = @"Software\Beltaro Sistemas\BeltaroPOS-e";

            // Both the user and machine hives are opened through the 64-bit view, so values land
            // outside the 32-bit redirected area.
            RegistryView registryView = RegistryView.Registry64;
            RegistryKey hk = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, registryView);
            RegistryKey oSubKeyConfiguracoesAuxiliares = hk.OpenSubKey(ConfiguracoesAuxiliaresPathPOSConfiguracaoNumerica);
            // Picks the value named exactly "Default directory" under the numeric key; when that
            // key is missing, subkey stays empty and diretorioPadrao is empty too.
            string subkey = oSubKeyConfiguracoesAuxiliares != null ? oSubKeyConfiguracoesAuxiliares.GetValueNames().Where(x => x == "Default directory").FirstOrDefault() : "";
            string diretorioPadrao = oSubKeyConfiguracoesAuxiliares != null ? (string)oSubKeyConfiguracoesAuxiliares.GetValue(subkey) : "";

            // Falls back to the other key whenever the numeric key is missing or has no default
            // directory, so the values copied below always come from one key only.
            if (oSubKeyConfiguracoesAuxiliares == null || diretorioPadrao == null || diretorioPadrao == "")
            {
                hk = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, registryView);
                oSubKeyConfiguracoesAuxiliares = hk.OpenSubKey(ConfiguracoesAuxiliaresPathPOSConfiguracao);
            }

            // Disposing here closes the source key; key and chaveDestino stay open until the process
            // ends, and chaveGravacao is closed after each value.
            using (RegistryKey chaveOrigem = oSubKeyConfiguracoesAuxiliares)
            {
                if (chaveOrigem != null)
                {
                    RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, registryView);
                    // CreateSubKey opens the machine key, making it first if absent; this needs
                    // write rights on HKEY_LOCAL_MACHINE.
                    RegistryKey chaveDestino = key.CreateSubKey(ConfiguracoesAuxiliaresPathPOSConfiguracao);
                    RegistryKey chaveGravacao;

                    // Obtém os nomes dos valores existentes no registro.
                    string[] CadastrosLocaisNomes = chaveOrigem.GetValueNames();

                    int index = 1;
                    foreach (var item in CadastrosLocaisNomes)
                    {
                        Console.WriteLine(string.Format("Processando.... {0} de {1}", index, CadastrosLocaisNomes.Length));
                        var value = chaveOrigem.GetValue(item);
                        // The match ignores case, and when several names contain it the last one
                        // wins. DefaultDirectory stays null when no name matches, and the later
                        // copy step is skipped.
                        if (item.ToUpper().Contains("DEFAULT DIRECTORY"))
                            DefaultDirectory = value.ToString();
                        chaveGravacao = key.OpenSubKey(ConfiguracoesAuxiliaresPathPOSConfiguracao, true);
                        // Every value is written as a string whatever its kind in the source key,
                        // so numeric values arrive as their text form.
                        chaveGravacao.SetValue(item, value.ToString(), RegistryValueKind.String);
                        chaveGravacao.Close();
                        index++;
                    }

                    RegistryKey hkLocalMachine = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Beltaro Sistemas\BeltaroPOS", true);
                }
                else
                {
                    Console.WriteLine("Ops! Você não instalou o POS.....");
                }

                Console.WriteLine("Registros atualizados.....");
            }

            // The copy runs before any registration so regsvr32 and RegAsm act on the files just
            // placed in the shared folder.
            Console.WriteLine("Copiando as dlls.....");
            // Sem o diretório padrão não há ServicePack para ler nem para onde copiar.
            if (!string.IsNullOrEmpty(DefaultDirectory))
            {
                CopiaDllParaCommonFile();
                Console.WriteLine("Dlls copiadas.....");
            }
            else
                Console.WriteLine("Ops! Diretório padrão do POS não encontrado, dlls não copiadas.....");

            Console.WriteLine("Inicio do registro da dll de pagamento.....");
            // Unregister first so the old registration entries are dropped before the replacement
            // file is registered.
            DesregistrarDLLPagamento();
            RegistrarDLLPagamento();
            Console.WriteLine("Fim do registro da dll de pagamento.....");


            Console.WriteLine("Inicio do registro da dll NFCeFoxPro.....");
            DesregistrarNFCFoxPro();
            RegistrarNFCFoxPro();
            Console.WriteLine("Fim do registro da dll NFCeFoxPro.....");
            

            Console.WriteLine("Pressione uma tecla para sair.....");
            Console.ReadKey();
        }
        public static void RegistrarDLLPagamento()
        {
            //Buscando o diretorio onde ficam os Common Files
            string pf = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles);
            string caminhoDll = Path.Combine(pf, @"Common Files\Beltaro Sistemas\Shared\linxmobcomponents.dll");

            // Prepare the process to run
            //O regsvr32 é o aplicativo que registra as dll no windows e o caminhoDll é definido na linha anterior
            string prm = " \"" + caminhoDll + "\"";
            ProcessStartInfo start = new ProcessStartInfo();
            // Enter in the command line arguments, everything you would enter after the executable name itself
            start.Arguments = prm;
            // Enter the executable to run, including the complete path
            start.FileName = "regsvr32.exe";
            start.UseShellExecute = false;
            // Do you want to show a console window?
            start.CreateNoWindow = true;
            start.RedirectStandardOutput = true;
            // Run the external process & wait for it to finish
            Process proc = new Process();
            proc.StartInfo = start;
            proc.Start();
            proc.WaitForExit();

            proc.Close();
        }

        public static void DesregistrarDLLPagamento()
        {
            //Buscando o diretorio onde ficam os Common Files
            string pf = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles);
            string caminhoDll = Path.Combine(pf, @"Common Files\Beltaro Sistemas\Shared\linxmobcomponents.dll");

            // Prepare the process to run
            //O regsvr32 é o aplicativo que registra as dll no windows e o caminhoDll é definido na linha anterior
            string prm = "/u \"" + caminhoDll + "\"";
            ProcessStartInfo start = new ProcessStartInfo();
            // Enter in the command line arguments, everything you would enter after the executable name itself
            start.Arguments = prm;
            // Enter the executable to run, including the complete path
            start.FileName = "regsvr32.exe";
            start.UseShellExecute = false;
            // Do you want to show a console window?
            start.CreateNoWindow = true;
            start.RedirectStandardOutput = true;
            // Run the external process & wait for it to finish
            Process proc = new Process();
            proc.StartInfo = start;
            proc.Start();
            proc.WaitForExit();
            proc.Close();
        }

        public static void DesregistrarNFCFoxPro()
        {
            //Buscando o diretorio onde ficam os Common Files
            string pf = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles);
            string commonFile = Path.Combine(pf, @"Common Files\Beltaro Sistemas\Shared\");

            // Prepare the process to run
            String regasmPath = Path.Combine(System.Runtime.InteropServices.RuntimeEnvironment.GetRuntimeDirectory(), "RegAsm.exe");

            Process.Start(regasmPath, "/u \"" + Path.Combine(commonFile, "Beltaro.NFCe.FoxPro.dll") + "\"").WaitForExit();
        }

        public static void RegistrarNFCFoxPro()
        {
            //Buscando o diretorio onde ficam os Common Files
            string pf = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles);
            string commonFile = Path.Combine(pf, @"Common Files\Beltaro Sistemas\Shared\");

            // Prepare the process to run
            String regasmPath = Path.Combine(System.Runtime.InteropServices.RuntimeEnvironment.GetRuntimeDirectory(), "RegAsm.exe");

            // /codebase records the dll's full path in the registry, so the file must stay in the
            // shared folder after registration.
            Process.Start(regasmPath, "/codebase \"" + Path.Combine(commonFile, "Beltaro.NFCe.FoxPro.dll") + "\"");
        }


        public static void CopiaDllParaCommonFile()
        {
            // BaseDirectory ends with a separator, so GetDirectoryName returns the tool's own
            // folder, not its parent.
            string atualizadorfolder = System.IO.Path.GetDirectoryName(System.AppDomain.CurrentDomain.BaseDirectory);
            string dllPagamentoFile     = "linxmobcomponents.dll";
            string tlbPagamentoFile     = "linxmobcomponents.tlb";
            string dllNFCeFoxFile       = "Beltaro.NFCe.FoxPro.dll";
            string tlbNFCeFoxFile       = "Beltaro.NFCe.FoxPro.tlb";
            string dllServidorNFCeV75  = "NotaFiscalDll 7.5";
            string dllServidorNFCeV76 = "NotaFiscalDll 7.6";
            string dllServidorNFCeV77 = "NotaFiscalDll 7.7";

            //Buscando o diretorio onde ficam os Common Files
            string pf = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles);

            //Directorio onde estão os arquivos da dll de pagamento que estão dentro da pasta do ONcheck enviado pelo
            //servidor
            string dllPagamentoPath = Path.Combine(atualizadorfolder, "DllPagamento\\");
            string newNFCeDllFolder = Path.Combine(pf, "Common Files", "Beltaro Sistemas", "Shared");
            string nFCeModulesPath = Path.Combine(DefaultDirectory.Trim(), @"ServicePack\Modules");

            //Diretorio onde estão os arquivos da dll de pagamento que o atualizador deve essar recem passada pelo rapido
            string newDllPath = Path.Combine(dllPagamentoPath, dllPagamentoFile );
            string newTlbPath = Path.Combine(dllPagamentoPath, tlbPagamentoFile );
            string newDllNFCeFoxPath = Path.Combine(dllPagamentoPath, dllNFCeFoxFile);
            string newTlbNFCeFoxPath = Path.Combine(dllPagamentoPath, tlbNFCeFoxFile);
            //Diretorio para onde o atualizador deve mandar os arquivos da dll de pagamento
            string dllCommonFilePath = Path.Combine(newNFCeDllFolder, dllPagamentoFile );
            string TlbCommonFilePath = Path.Combine(newNFCeDllFolder, tlbPagamentoFile );

            //Foi necessario acrescentar mais um caminho pois a linxonlinecheck estava atualizando por outro caminho.
            string dllCommonFilePath2 = Path.Combine(nFCeModulesPath, dllPagamentoFile);
            string TlbCommonFilePath2 = Path.Combine(nFCeModulesPath, tlbPagamentoFile);

            string pathPackinfoBin = Path.Combine(DefaultDirectory.Trim(), "ServicePack\\PackInfo.bin");

            FileVersionInfo VersionClient = null;
            FileVersionInfo VersionDiretorio = null;
            FileVersionInfo VersionDiretorio2;

            // A missing file throws and stops every copy and registration after it.
            StreamReader sr = new StreamReader(pathPackinfoBin);
            pathPackinfoBin = sr.ReadToEnd();
            sr.Close();

            string backupNFCE = Path.Combine(newNFCeDllFolder, "Backup");
            if (!Directory.Exists(backupNFCE))
                Directory.CreateDirectory(backupNFCE);

            // The tlb is backed up only together with the dll; a missing tlb next to an existing
            // dll makes File.Copy throw.
            if (File.Exists(Path.Combine(newNFCeDllFolder, dllNFCeFoxFile)))
            {
                File.Copy(Path.Combine(newNFCeDllFolder, dllNFCeFoxFile), Path.Combine(backupNFCE, dllNFCeFoxFile), true);
                File.Copy(Path.Combine(newNFCeDllFolder, tlbNFCeFoxFile), Path.Combine(backupNFCE, tlbNFCeFoxFile), true);
            }

            var diretoriodll = "";
            var diretoriotlb = "";

            var clientdll = Path.Combine(newNFCeDllFolder, dllNFCeFoxFile);
            var clienttlb = Path.Combine(newNFCeDllFolder, tlbNFCeFoxFile);

            var moduleDll = Path.Combine(nFCeModulesPath, dllNFCeFoxFile);
            var moduleTlb = Path.Combine(nFCeModulesPath, tlbNFCeFoxFile);

            switch (versaoBeltaroPos(pathPackinfoBin))
            {
                case "75":
                    diretoriodll = Path.Combine(dllPagamentoPath, dllServidorNFCeV75,dllNFCeFoxFile); 
                    diretoriotlb = Path.Combine(dllPagamentoPath, dllServidorNFCeV75, tlbNFCeFoxFile);
                    //Versão do servidor a ser instalado 
                    VersionDiretorio = FileVersionInfo.GetVersionInfo(diretoriodll);
                    try
                    {
                        //Versão da dll presente na Máquina do Cliente
                        VersionClient = FileVersionInfo.GetVersionInfo(clientdll);
                    }
                    catch (FileNotFoundException ex)
                    {
                        // With no installed dll the client version is taken as equal to the server
                        // one, which VersionUpdate treats as "update", so the new file is copied
                        // in.
                        VersionClient = VersionDiretorio;
                        Console.WriteLine("Componente Beltaro.NFCe.FoxPro.dll não existente em " + Path.Combine(newNFCeDllFolder, dllNFCeFoxFile) + "\nCompenente sera incluido e registrado no diretorio");
                    }
                    break;
                case "76":
                    diretoriodll = Path.Combine(dllPagamentoPath, dllServidorNFCeV76, dllNFCeFoxFile);
                    diretoriotlb = Path.Combine(dllPagamentoPath, dllServidorNFCeV76, tlbNFCeFoxFile);
                    //Versão do servidor a ser instalado 
                    VersionDiretorio = FileVersionInfo.GetVersionInfo(diretoriodll);
                    try
                    {
                        //Versão da dll presente na Máquina do Cliente
                        VersionClient = FileVersionInfo.GetVersionInfo(clientdll);
                    }
                    catch (FileNotFoundException ex)
                    {
                        VersionClient = VersionDiretorio;
                        Console.WriteLine("Componente Beltaro.NFCe.FoxPro.dll não existente em " + Path.Combine(newNFCeDllFolder, dllNFCeFoxFile) + "\nCompenente sera incluido e registrado no diretorio");
                    }
                    break;
                case "77":
                    diretoriodll = Path.Combine(dllPagamentoPath, dllServidorNFCeV77, dllNFCeFoxFile);
                    diretoriotlb = Path.Combine(dllPagamentoPath, dllServidorNFCeV77, tlbNFCeFoxFile);
                    //Versão do servidor a ser instalado 
                    VersionDiretorio = FileVersionInfo.GetVersionInfo(diretoriodll);
                    try
                    {
                        //Versão da dll presente na Máquina do Cliente
                        VersionClient = FileVersionInfo.GetVersionInfo(clientdll);
                    }
                    catch (FileNotFoundException ex)
                    {
                        VersionClient = VersionDiretorio;
                        Console.WriteLine("Componente Beltaro.NFCe.FoxPro.dll não existente em " + Path.Combine(newNFCeDllFolder, dllNFCeFoxFile) + "\nCompenente sera incluido e registrado no diretorio");
                    }
                    break;
            }

            if (VersionDiretorio != null)
            {
                //Pega a versão da dll no PackInfo Raiz 
                try
                {
                    VersionDiretorio2 = FileVersionInfo.GetVersionInfo(moduleDll);
                }
                catch (FileNotFoundException ex)
                {
                    Console.WriteLine("Componente Beltaro.NFCe.FoxPro.dll não existente em " + Path.Combine(nFCeModulesPath, dllNFCeFoxFile) + "\nCompenente sera incluido e registrado no diretorio");
                    // The same rule applies to the ServicePack Modules copy: a missing file is
                    // treated as equal so it gets installed.
                    VersionDiretorio2 = VersionDiretorio;
                }

                //Faz a verificação da versão da dll na maquina do Cliente com a versão da dll na LCLModelo 
                if (VersionUpdate(VersionClient.ProductVersion, VersionDiretorio.ProductVersion))
                {
                    File.Copy(diretoriodll, clientdll, true);
                    File.Copy(diretoriotlb, clienttlb, true);
                }

                if (VersionUpdate(VersionDiretorio2.ProductVersion, VersionDiretorio.ProductVersion))
                {
                    File.Copy(diretoriodll, moduleDll, true);
                    File.Copy(diretoriotlb, moduleTlb, true);
                }
            }


            // The payment dll and tlb are copied every time with no version check, to both the
            // shared folder and ServicePack\Modules.
            File.Copy(newDllPath, dllCommonFilePath, true);
            File.Copy(newTlbPath, TlbCommonFilePath, true);

            File.Copy(newDllPath, dllCommonFilePath2, true);
            File.Copy(newTlbPath, TlbCommonFilePath2, true);

        }

        /// <summary>
        /// Returns true only when no part of versaoAtual exceeds the same part of versao, checked
        /// part by part from the first; all four parts must exist and be integers or the call
        /// throws.
        /// </summary>
        public static bool ValidaVersaoDLL(string versao, string versaoAtual)
        {
            string[] versaoMaior = null;
            string[] versaoOriginal = null;

            bool valido = false;


            versaoMaior = versao.Split('.');
            versaoOriginal = versaoAtual.Split('.');

            //Caso a versao ORIGINAL seja maior que a versao enviada executa atualizaçao
            if (int.Parse(versaoOriginal[0]) > int.Parse(versaoMaior[0]))
            {
                valido = false;
            }
            else if (int.Parse(versaoOriginal[1]) > int.Parse(versaoMaior[1]))
            {
                valido = false;
            }
            else if (int.Parse(versaoOriginal[2]) > int.Parse(versaoMaior[2]))
            {
                valido = false;
            }
            else if (int.Parse(versaoOriginal[3]) > int.Parse(versaoMaior[3]))
            {
                valido = false;
            }

            //Caso contrario nao atualiza
            else
                valido = true;

            return valido;
        }

        /// <summary>
        /// Returns true when the client version is lower than or equal to the server version. Both
        /// strings must parse as System.Version (two to four numeric parts) or the constructor
        /// throws.
        /// </summary>
        public static bool VersionUpdate(string versionClient, string versionServer)
        {
            Boolean UpadteVersion = false;

            /*v1 = Versao instalada na maquina 
              v2 = Versao disponivel no servidor
             Caso a versao (v1) disponivel no cliente for menor que a versao disponivel no server (v2) faz o update*/

            Version v1 = new Version(versionClient);
            Version v2 = new Version(versionServer);

            switch (v1.CompareTo(v2))
            {
                // Equal versions also return true, so a component of the same version is copied
                // again over the installed one.
                case 0:
                    UpadteVersion = true;
                    break;
                case 1:
                    UpadteVersion = false;
                    break;
                case -1:
                    UpadteVersion = true;
                    break;

            }

            return UpadteVersion;
        }

        //Converte a versão do Pos.
        public static string versaoBeltaroPos(string versaoPos)
        {
            string[] versaoDividida = null;
            versaoDividida = versaoPos.Split('.');
            return versaoDividida[0] + versaoDividida[1];
        }
    }
 }
