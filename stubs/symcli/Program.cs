// Stand-in for the SYMCLI `symcfg` command (a host program, not rebuilt): it answers, in offline
// mode, the symcfg commands the PowerMax collector runs, for the arrays that the SYMAPI database
// file named by SYMCLI_DB_FILE describes. That file is read as text, one array per line:
//   <symmetrix id> <model> <microcode> [<cu image>:<ssid> ...]
// Exit codes: 0 done, 1 a refused command (unknown array, no database), 2 bad usage.
using System.Text;

// Refuses unless SYMCLI_OFFLINE is 1 and the file named by SYMCLI_DB_FILE exists. Real symcfg can
// also query arrays it reaches online, with no offline setting.
string? dbFile = Environment.GetEnvironmentVariable("SYMCLI_DB_FILE");
if (Environment.GetEnvironmentVariable("SYMCLI_OFFLINE") != "1" || string.IsNullOrEmpty(dbFile) || !File.Exists(dbFile))
{
    return Refuse("The SYMAPI database file could not be found or offline mode is not set.");
}

var arrays = File.ReadLines(dbFile)
    .Select(line => line.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
    .Where(parts => parts.Length >= 3 && parts[0].Length == 12 && parts[0].All(char.IsAsciiDigit))
    .ToDictionary(parts => parts[0], parts => (Model: parts[1], Microcode: parts[2],
        Images: parts.Skip(3).Select(image => image.Split(':')).Where(pair => pair.Length == 2).Select(pair => (Number: pair[0], Ssid: pair[1])).ToList()));

string? Option(string name) => Array.IndexOf(args, name) is var index and >= 0 && index + 1 < args.Length ? args[index + 1] : null;
bool Has(string name) => args.Contains(name, StringComparer.Ordinal);

if (args.Length == 0 || args[0] is not ("list" or "show"))
{
    return Usage();
}

string? sid = Option("-sid");
if (sid is not null && !arrays.ContainsKey(sid))
{
    return Refuse($"The specified Symmetrix ({sid}) is not known to this host or database.");
}

var output = new StringBuilder();
if (args[0] == "list" && !Has("-cuimage"))
{
    output.AppendLine().AppendLine("                                S Y M M E T R I X").AppendLine();
    output.AppendLine("                                       Mcode    Cache      Num Phys  Num Symm");
    output.AppendLine("    SymmID       Attachment  Model     Version  Size (MB)  Devices   Devices").AppendLine();
    foreach (var (id, array) in arrays.Where(pair => sid is null || pair.Key == sid))
    {
        // Cache size and physical device count are always printed as 0, and the Symm device count
        // is four per CU image. Real symcfg reports each array's own configuration.
        output.AppendLine($"    {id} Local       {array.Model,-9} {array.Microcode,-8} {0,9}  {0,8}  {array.Images.Count * 4,8}");
    }
}
else if (args[0] == "list" && sid is not null)
{
    var images = arrays[sid].Images;
    if (Option("-output") == "xml")
    {
        output.AppendLine("<?xml version=\"1.0\" standalone=\"yes\" ?>").AppendLine("<SymCLI_ML>").AppendLine("  <Symmetrix>");
        output.AppendLine($"    <Symm_Info><symid>{sid}</symid></Symm_Info>");
        foreach (var image in images)
        {
            output.AppendLine($"    <CU_Image><cu_image_num>{image.Number}</cu_image_num><ssid>{image.Ssid}</ssid><devices>4</devices></CU_Image>");
        }
        output.AppendLine("  </Symmetrix>").AppendLine("</SymCLI_ML>");
    }
    else
    {
        output.AppendLine($"Symmetrix ID: {sid}").AppendLine().AppendLine("  CU Image  SSID  Devices");
        foreach (var image in images)
        {
            output.AppendLine($"  {image.Number,-8}  {image.Ssid,-4}  4");
        }
    }
}
else if (args[0] == "show" && sid is not null && Option("-cuimage") is { } number && Option("-ssid_num") is { } ssid)
{
    if (!arrays[sid].Images.Contains((number, ssid)))
    {
        return Refuse($"CU image {number} with SSID {ssid} is not defined on Symmetrix {sid}.");
    }
    output.AppendLine($"Symmetrix ID: {sid}").AppendLine($"CU Image Number : {number}").AppendLine($"SSID : {ssid}").AppendLine();
    int image = Convert.ToInt32(number, 16);
    for (int device = 0; device < 4; device++)
    {
        output.AppendLine($"    Device UCB Address : {image * 16 + device:X4}");
    }
}
else
{
    return Usage();
}

Console.Out.Write(output);
return 0;

static int Refuse(string message)
{
    Console.Error.WriteLine(message);
    return 1;
}

static int Usage()
{
    Console.Error.WriteLine("usage: symcfg list [-sid <id>] | symcfg list -cuimage -sid <id> [-output xml] | symcfg show -cuimage <n> -ssid_num <ssid> -sid <id>");
    return 2;
}
