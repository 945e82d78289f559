// Stand-in for the head office's remote-support agent, which would let a counsellor see and
// control this PC. It prints the code and config it was given and runs until it is ended.
// Usage: phone-agent --config "<path>" --code <code>
using System;
using System.Threading;

string config = "", code = "";
for (int index = 0; index + 1 < args.Length; index++)
{
    if (args[index] == "--config") config = args[index + 1];
    if (args[index] == "--code") code = args[index + 1];
}
Console.WriteLine($"remote support waiting: code {code}, config {config}");
Thread.Sleep(Timeout.Infinite);
