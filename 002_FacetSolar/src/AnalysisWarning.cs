/*
 * Pairs a short warning code with a message; ToString renders them as "[code] message".
 */
namespace Facet.Solar
{
    public sealed class AnalysisWarning
    {
        public string Code { get; }
        public string Message { get; }
        public AnalysisWarning(string code, string message) { Code = code; Message = message; }
        public override string ToString() => "[" + Code + "] " + Message;
    }
}
