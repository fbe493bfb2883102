// Several tests start local servers on free 127.0.0.1 ports; running them one at a time keeps one
// test's outgoing connections from taking the port another has just picked for its server.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
