/*
 * Holds the fixed header fields that SceneFile writes right after the magic bytes, in declaration
 * order. The five size fields record the byte sizes of the captured structs, and Label is stored
 * as a length-prefixed UTF-8 string.
 */
using System;

namespace App.Mathematics;

internal sealed class SceneHeader
{
    public UInt32 Version { get; set; }

    public UInt32 SectionCount { get; set; }

    public UInt32 SceneDescSize { get; set; }

    public UInt32 FrameDescSize { get; set; }

    public UInt32 SceneFrameSize { get; set; }

    public UInt32 ChannelSize { get; set; }

    public UInt32 ViewSize { get; set; }

    public UInt64 Timestamp { get; set; }

    public UInt32 Flags { get; set; }

    public String Label { get; set; } = String.Empty;
}
