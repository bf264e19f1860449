using System;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using TranscribeCppSharp;
using TranscribeCppSharp.Cli;

// The returned integer becomes the process exit code seen by the shell.
return TranscribeCommand.Run(args, Console.Out, Console.Error);
