// Stand-in for NSQ's nsqlookupd and nsqd, which no package serves here: one console program with
// nsqlookupd's HTTP /lookup, nsqd's HTTP /pub and the part of nsqd's TCP protocol that a consumer
// uses. Arguments: [lookupd HTTP port] [nsqd HTTP port] [nsqd TCP port], by default 4161 4151 4150.
using Nsqd;

int[] ports = args.Length == 3 ? args.Select(int.Parse).ToArray() : [4161, 4151, 4150];
NsqdServer.Create(ports[0], ports[1], ports[2]).Run();
