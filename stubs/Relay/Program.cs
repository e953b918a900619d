// 릴레이 서버 대역의 시작 — 인수: [포트] (기본 48620). 127.0.0.1 에서만 듣는다.
using QuaviTec.Relay;

var port = args.Length > 0 ? int.Parse(args[0]) : 48620;
using var relay = new RelayServer(port);
relay.Start();
Console.WriteLine($"릴레이 대역: 127.0.0.1:{port} 에서 대기 중 (Ctrl+C 로 끝냄)");
Thread.Sleep(Timeout.Infinite);
