// The host's part: load the plug-in, keep it running until Enter or the end of input, then unload it.
using System;
using IXVEVO.Omen.Features.Services.Profiles.Background;

var entry = new Entry();
entry.Initial();
Console.ReadLine();
entry.Dispose();
