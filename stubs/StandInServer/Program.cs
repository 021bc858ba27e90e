// Stand-in for the OpenAI chat-completions API and a static file server for the news feed and ads,
// for machines that can't reach those servers. Usage: StandInServer [PORT] (0 or none: a free port).
using CALDEBEX.Stubs;

var port = args.Length > 0 ? int.Parse(args[0]) : 0;
using var server = StandInServer.Start(port);
Console.WriteLine($"Listening on {server.BaseUrl} (CALDEBEX_OPENAI_ENDPOINT={server.BaseUrl}v1). Ctrl+C stops.");

var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;
