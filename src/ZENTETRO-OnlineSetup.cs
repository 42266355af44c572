/*
 * Downloads an installer as a fixed set of separately hashed parts from a base URL, joins them and
 * starts the result from a borderless Windows Forms window. The manifest is an embedded resource:
 * one line with the SHA-256 of the whole installer, then one line per part giving its name, size
 * and SHA-256. Download walks that list in order and fetches each part through DownloadPart with
 * retries. Every part is hashed on its own and again during Assemble, and the joined file is
 * hashed before it is launched. Parts stay in a per-user cache folder, so a later run skips any
 * part that already matches.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Drawing;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Diagnostics;

class OnlineSetup : Form {
    [DllImport("user32.dll")] static extern bool ReleaseCapture();
    [DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr h,int m,IntPtr w,IntPtr l);
    /// <summary>
    /// The environment variable, when set, replaces the whole base URL, and each part's name is
    /// appended to it directly, so it must end with a slash.
    /// </summary>
    static readonly string BaseUrl = Environment.GetEnvironmentVariable("ZENTETRO_BASE_URL") ?? "https://setup-web.example/downloads/5.4.12-r1/";
    Label status;
    ProgressBar progress;
    Button install, cancel;
    /// <summary>
    /// Non-null only while Download runs; the Cancel button and FormClosing use this to choose
    /// between cancelling the download and closing the window.
    /// </summary>
    CancellationTokenSource stop;

    public OnlineSetup() {
        Text="ZENTETRO · Instalação online"; ClientSize=new Size(640,310); StartPosition=FormStartPosition.CenterScreen;
        BackColor=Color.FromArgb(27,18,44); ForeColor=Color.White; Font=new Font("Segoe UI",11); FormBorderStyle=FormBorderStyle.None; MaximizeBox=false;
        // A left-button press anywhere on the form releases mouse capture and sends a message to
        // the form's own handle, so the window can be dragged without a title bar.
        MouseDown+=delegate(object s,MouseEventArgs e){ if(e.Button==MouseButtons.Left){ReleaseCapture();SendMessage(Handle,0xA1,(IntPtr)2,IntPtr.Zero);} };
        var close=new Button{Text="×",Location=new Point(588,10),Size=new Size(40,32),FlatStyle=FlatStyle.Flat}; close.Click+=delegate{Close();}; Controls.Add(close);
        using(var stream=Assembly.GetExecutingAssembly().GetManifestResourceStream("icon")) Icon=new Icon(stream);
        Controls.Add(new Label{Text="ZENTETRO",Font=new Font("Segoe UI",27,FontStyle.Bold),Location=new Point(30,25),Size=new Size(560,55)});
        status=new Label{Text="Baixe os componentes e abra o instalador ZENTETRO.\nO download pode ser retomado se a conexão cair.",Location=new Point(32,105),Size=new Size(575,64)};
        Controls.Add(status);
        progress=new ProgressBar{Location=new Point(32,184),Size=new Size(575,15)}; Controls.Add(progress);
        install=new Button{Text="BAIXAR E INSTALAR",Location=new Point(32,230),Size=new Size(375,45),FlatStyle=FlatStyle.Flat,BackColor=Color.FromArgb(125,74,198)};
        cancel=new Button{Text="Cancelar",Location=new Point(427,230),Size=new Size(180,45),FlatStyle=FlatStyle.Flat};
        Controls.Add(install); Controls.Add(cancel);
        install.Click+=async delegate(object s,EventArgs e){await Download();};
        cancel.Click+=delegate{if(stop!=null)stop.Cancel();else Close();};
        // Closing during a download is refused and turned into a cancel; once Download's finally
        // block clears the token source, the window can close.
        FormClosing+=delegate(object s,FormClosingEventArgs e){if(stop!=null){stop.Cancel();e.Cancel=true;}};
    }

    /// <summary>
    /// Returns the part list and gives back the whole-file hash through expected; any format error
    /// throws InvalidDataException.
    /// </summary>
    static List<Part> ReadManifest(out string expected) {
        string[] lines;
        using(var reader=new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("manifest"))) lines=reader.ReadToEnd().Trim().Split('\n');
        expected=lines[0].Trim();
        // Requires exactly 27 lines: the hash line plus 26 part lines.
        if(!Regex.IsMatch(expected,"^[a-f0-9]{64}$")||lines.Length!=27) throw new InvalidDataException("Manifesto inválido.");
        var parts=new List<Part>();
        for(int i=1;i<lines.Length;i++){
            var f=lines[i].Trim().Split('|'); long n;
            // A part line reads like full.part007|1048576|<64 hex chars>; its size must be from 1
            // to 20971520 bytes (20 × 1024 × 1024).
            if(f.Length!=3||!Regex.IsMatch(f[0],"^full\\.part[0-9]{3}$")||!long.TryParse(f[1],out n)||n<1||n>20971520||!Regex.IsMatch(f[2],"^[a-f0-9]{64}$")) throw new InvalidDataException("Componente inválido.");
            parts.Add(new Part{Name=f[0],Size=n,Hash=f[2]});
        }
        return parts;
    }

    static string Sha256(string path) { using(var hasher=SHA256.Create()) using(var source=File.OpenRead(path)) return BitConverter.ToString(hasher.ComputeHash(source)).Replace("-","").ToLowerInvariant(); }
    static bool Valid(string path,long size,string hash){ return File.Exists(path)&&new FileInfo(path).Length==size&&Sha256(path)==hash; }
    /// <summary>
    /// Caps at 95 so that 100 is shown only just before launch; for example 50 of 200 bytes gives
    /// (int)23.75 = 23.
    /// </summary>
    void SetProgress(long bytes,long total){ progress.Value=Math.Min(95,(int)(95.0*bytes/total)); }

    /// <summary>
    /// completed is the byte count of the earlier parts and total is the sum over all parts, so the
    /// bar shows overall progress and not per-part progress.
    /// </summary>
    async Task DownloadPart(HttpClient client,Part part,string folder,int index,int count,long completed,long total){
        string path=Path.Combine(folder,part.Name);
        // A part already present with the right size and hash is not fetched again; this is what
        // lets a later run continue.
        if(await Task.Run(()=>Valid(path,part.Size,part.Hash))){ SetProgress(completed+part.Size,total); return; }
        // Up to four attempts, each writing a fresh .tmp file from byte zero; between attempts it
        // waits 1, 2 and then 3 seconds.
        for(int attempt=1;attempt<=4;attempt++){
            stop.Token.ThrowIfCancellationRequested(); string temporary=path+".tmp"; Exception last=null;
            try{
                status.Text="Baixando componente "+(index+1)+" de "+count+(attempt>1?" · tentativa "+attempt:"")+"…";
                using(var response=await client.SendAsync(new HttpRequestMessage(HttpMethod.Get,BaseUrl+part.Name),HttpCompletionOption.ResponseHeadersRead,stop.Token))
                {
                    // Redirects are turned off on the client, so a 3xx reply also ends up here as
                    // a failed attempt.
                    if(response.StatusCode!=HttpStatusCode.OK) throw new IOException("HTTP "+(int)response.StatusCode);
                    using(var source=await response.Content.ReadAsStreamAsync())
                    using(var target=new FileStream(temporary,FileMode.Create,FileAccess.Write,FileShare.None,81920,true))
                    {
                        var buffer=new byte[81920]; long loaded=0; int read;
                        while((read=await source.ReadAsync(buffer,0,buffer.Length,stop.Token))>0){
                            // Stops as soon as the body goes past the manifest size, rather than
                            // after the whole body has been written.
                            loaded+=read; if(loaded>part.Size) throw new InvalidDataException("Tamanho inesperado.");
                            await target.WriteAsync(buffer,0,read,stop.Token);
                            SetProgress(completed+loaded,total);
                        }
                        if(loaded!=part.Size) throw new InvalidDataException("Parte incompleta.");
                    }
                }
                if(!await Task.Run(()=>Valid(temporary,part.Size,part.Hash))) throw new InvalidDataException("Integridade da parte falhou.");
                // The final name is only given to a file that has passed the hash check, so a
                // half-written part never looks finished.
                if(File.Exists(path)) File.Delete(path); File.Move(temporary,path); return;
            }catch(OperationCanceledException){ try{File.Delete(temporary);}catch{} throw; }
            catch(Exception e){ last=e; try{File.Delete(temporary);}catch{} }
            // After the fourth failure the last error is wrapped together with the part number for
            // the status label.
            if(attempt==4) throw new IOException("Componente "+(index+1)+" de "+count+": "+last.Message,last);
            status.Text="Conexão interrompida. Retomando componente "+(index+1)+"…";
            await Task.Delay(1000*attempt,stop.Token);
        }
    }

    /// <summary>
    /// Joins the parts in manifest order into destination.tmp, checking every part again first,
    /// because cached files may have changed since they were downloaded.
    /// </summary>
    static void Assemble(List<Part> parts,string folder,string destination,string expected){
        string temporary=destination+".tmp";
        try{
            using(var output=new FileStream(temporary,FileMode.Create,FileAccess.Write))
                foreach(var item in parts){ string path=Path.Combine(folder,item.Name); if(!Valid(path,item.Size,item.Hash)) throw new InvalidDataException("Componente ausente ou corrompido: "+item.Name); using(var source=File.OpenRead(path)) source.CopyTo(output,262144);}
            // Checking the hash of the joined file catches parts that are each valid but whose
            // concatenation is wrong.
            if(Sha256(temporary)!=expected) throw new InvalidDataException("Integridade do instalador falhou.");
            if(File.Exists(destination)) File.Delete(destination); File.Move(temporary,destination);
        }finally{ try{File.Delete(temporary);}catch{} }
    }

    async Task Download(){
        // The cache folder depends only on the user's local application data and a fixed version
        // folder, so it is the same on every run.
        string folder=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"ZENTETRO","installer-cache","5.4.12");
        stop=new CancellationTokenSource(); install.Enabled=false; bool launched=false; List<Part> parts=null;
        try{
            Directory.CreateDirectory(folder); string expected; parts=ReadManifest(out expected); long total=0; foreach(var p in parts) total+=p.Size;
            string target=Path.Combine(folder,"ZENTETRO-Instalador-5.4.12.exe");
            // If a valid installer already sits in the cache, downloading and joining are skipped
            // and it is launched directly.
            if(!await Task.Run(()=>Valid(target,total,expected))){
                ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;
                var handler=new HttpClientHandler{AllowAutoRedirect=false}; using(var client=new HttpClient(handler)){
                    client.Timeout=TimeSpan.FromMinutes(15); client.DefaultRequestHeaders.UserAgent.ParseAdd("ZENTETRO-Installer/5.4.12");
                    long completed=0;
                    // Parts are fetched one at a time, and completed grows by each part's manifest
                    // size so the next part's progress starts from there.
                    for(int i=0;i<parts.Count;i++){ await DownloadPart(client,parts[i],folder,i,parts.Count,completed,total); completed+=parts[i].Size; SetProgress(completed,total); }
                }
                status.Text="Conferindo integridade do instalador…";
                await Task.Run(()=>Assemble(parts,folder,target,expected));
            }
            // A cancel that arrives during joining is still honoured here, before anything is
            // launched.
            stop.Token.ThrowIfCancellationRequested(); progress.Value=100; status.Text="Abrindo o instalador ZENTETRO…";
            var startInfo=new ProcessStartInfo(target); startInfo.UseShellExecute=true; Process.Start(startInfo); launched=true;
            // Only the part files are removed after launch; the joined installer stays in the
            // cache.
            foreach(var item in parts) try{File.Delete(Path.Combine(folder,item.Name));}catch{}
        }catch(OperationCanceledException){ status.Text="Download pausado. Abra novamente para continuar."; }
        catch(Exception e){ status.Text="Não foi possível concluir: "+e.Message+"\nClique em Baixar e instalar para tentar novamente."; }
        finally{ stop.Dispose(); stop=null; install.Enabled=true; }
        // Runs after the finally block, so the token source is already null and FormClosing lets
        // the window close.
        if(launched) Close();
    }

    [STAThread]
    static int Main(string[] args) {
        // --test-assemble <folder> <destination> joins and checks parts already in folder without
        // any window or network access, and returns 0 on success or 1 after printing the error.
        if(args.Length==3 && args[0]=="--test-assemble"){
            try{string expected;var parts=ReadManifest(out expected);Assemble(parts,args[1],args[2],expected);return 0;}catch(Exception e){Console.Error.WriteLine(e);return 1;}
        }
        Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new OnlineSetup());
        return 0;
    }

    /// <summary>
    /// One manifest entry; Size and Hash are the values the downloaded and cached file must match
    /// exactly.
    /// </summary>
    class Part { public string Name; public long Size; public string Hash; }
}
