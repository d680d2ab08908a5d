/*
 * Reads the machine named by the first argument and prints, for each further argument, whether
 * that account is an admin there, then lists the domain groups that are local admins of that
 * machine.
 */
using System;
using System.Diagnostics;
using CheckAdmin;

//usage: MACHINE ACCOUNT... - tells which accounts are admins of MACHINE
ConsoleTraceListener listener = new ConsoleTraceListener(true);
// Only warnings and errors from the trace calls reach the console, and the true passed above sends
// them to the error stream.
listener.Filter = new EventTypeFilter(SourceLevels.Warning);
Trace.Listeners.Add(listener);

AccountSnapshot snapshot = new AccountSnapshot(args[0], null, null);
snapshot.LoadSnapshotFromMachine();
for (int i = 1; i < args.Length; i++)
    Console.WriteLine("{0}: {1}", args[i], snapshot.IsAdmin(args[i]) ? "admin" : "not admin");
// A null list prints as an empty list.
Console.WriteLine("Domain groups which are local admins: {0}", string.Join(", ", snapshot.DomainGroupsWhichAreLocalAdmins ?? new()));
