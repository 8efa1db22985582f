// ProxySwitcher.Broker.exe PIPE TOKEN: the elevated network component. The program starts it
// through UAC with the name of its pipe and the token to greet it with; the broker side in core
// (PortableBrokerServer) does the work, and the exit code is 0 only when no engine is left running.
using System.IO.Pipes;
using ProxySwitcher.Core;

if (args is not [var pipeName, var token]) return 2;
await using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
try { await pipe.ConnectAsync(30_000); }
catch (TimeoutException) { return 3; }
return await new PortableBrokerServer(RuntimePaths.EnginePath).RunAsync(pipe, token, CancellationToken.None);
