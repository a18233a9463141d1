// Stand-in for SolvaVia.AccountSync.exe, the helper of the vendor's account and licence service, which cannot be had.
// AccountSyncHost starts it with "bind" or "sync" and one JSON line on stdin; it answers every request with a refusal
// and never delivers a licence receipt.
Console.In.ReadLine();
Console.Out.WriteLine("ACCOUNT_SYNC_REFUSED");
return 3;
