/*
 * Passes the command-line arguments and the console's output and error writers to the transcribe
 * command, and returns its result as the process exit code.
 */
using System;
using TranscribeCppSharp.Cli;

return TranscribeCommand.Run(args, Console.Out, Console.Error);
