// Stand-in for the ZENTETRO 5.4.12 installer that the online setup downloads and opens.
// Its build (AssemblyName ZENTETRO-Instalador, net48, Release) was split into the 26 committed parts
// with `split -n 26 -d -a 3 --numeric-suffixes=1 ZENTETRO-Instalador.exe downloads/5.4.12-r1/full.part`.
class Instalador {
    static void Main() { System.Console.WriteLine("Instalador ZENTETRO 5.4.12 (stand-in) iniciado."); }
}
