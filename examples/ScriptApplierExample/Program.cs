// Llamador de ejemplo: ejecuta una llamada pública de ScriptApplier e imprime lo que devuelve.
// uso: SERVER USER PASSWORD DATABASE install | apply NAME [INSTANCE] | apply-dir DIRECTORY 0|1 | fix FOLDER INSTANCE
if (args.Length < 5 || (args[4] != "install" && args.Length < (args[4] == "apply" ? 6 : 7)))
{
    Console.Error.WriteLine("uso: SERVER USER PASSWORD DATABASE install | apply NAME [INSTANCE] | apply-dir DIRECTORY 0|1 | fix FOLDER INSTANCE");
    return 1;
}
var applier = new ScriptApplier.ScriptApplier(args[0], args[1], args[2], args[3]);
object result = args[4] switch
{
    "install" => applier.initInstallDB(),
    "apply" => applier.ApplySqlScript(args[5], args.Length > 6 ? args[6] : ""),
    "apply-dir" => applier.ApplySqlScript(args[5], int.Parse(args[6])),
    "fix" => applier.ApplyFixForCompany(args[5], args[6]),
    _ => false
};
Console.WriteLine(result);
if (result is true || result is 1)
{
    return 0;
}
Console.WriteLine(applier.ErrorDescripcion);
return 1;
