/*
 * Runs the owner's query: it triggers the registered build command when the query's DLL is missing
 * or the source is modified, then copies source, marks the query built and executes it.
 */
namespace Reflector.Execution {
    internal class RunQueryCommand : Reflector.NS064.QueryCommandBase {
        public RunQueryCommand(Reflector.NS058.FrmQuery owner, ICommandBarButton[] buttons) : base(owner, buttons) {
        }
        public override void Run() {
            if (!System.IO.File.Exists(Owner.GetQuery().DllPath) || Owner.IsModified()) {
                QueryCommandRegistry.GetBuildCommand().Run();
            }
            Owner.CopySourceToQuery();
            Owner.MarkBuilt();
            Reflector.Output.QueryCommandInitializer.Execute(Owner.GetQuery());
        }
    }
}
