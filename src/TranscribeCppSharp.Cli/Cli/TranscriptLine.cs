/*
 * Immutable value holding one transcript line's millisecond time span, speaker number and text.
 */
namespace TranscribeCppSharp.Cli;

internal readonly record struct TranscriptLine(double StartMs, double EndMs, int Speaker, string Text);
