// Starts NetFluid on this application at the prefix given as first argument, and serves until stopped.
NetFluid.Engine.Start(typeof(Mailinator.Mailinator).Assembly, args.Length > 0 ? args[0] : "http://localhost:8080/");
// Keeps the main thread, and so the process, alive.
System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
