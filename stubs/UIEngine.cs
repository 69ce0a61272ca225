// Stand-in for the UI engine server that shows the interactive display test to the person: it writes the test
// asked for and takes the person's verdict line as the test status.
namespace UIEngine
{
    public interface uiEngineServerInterfaces
    {
        Task InvokeUI(string idmName, int mode, string itemId, List<SubTestParam> parameters, CancellationToken cancellationToken);
        Task<string> GetTestStatus();
        Task<List<string>> GetTestErrorCodes();
    }

    public class SubTestParam
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }

    public class StandInUiEngine : uiEngineServerInterfaces
    {
        private readonly TextReader _input;
        private readonly TextWriter _output;

        public StandInUiEngine(TextReader input, TextWriter output)
        {
            _input = input;
            _output = output;
        }

        public Task InvokeUI(string idmName, int mode, string itemId, List<SubTestParam> parameters, CancellationToken cancellationToken)
        {
            var parameterText = string.Join(", ", parameters.Select(p => $"{p.Name}={p.Value}"));
            _output.WriteLine($"{idmName}: display test on {itemId} ({parameterText}). Verdict (Passed, Failed or Cancelled)?");
            return Task.CompletedTask;
        }

        /// <summary>
        ///     The person's verdict; the end of the input cancels the test.
        /// </summary>
        public Task<string> GetTestStatus() => Task.FromResult(_input.ReadLine()?.Trim() ?? "Cancelled");

        public Task<List<string>> GetTestErrorCodes() => Task.FromResult(new List<string>());
    }
}
