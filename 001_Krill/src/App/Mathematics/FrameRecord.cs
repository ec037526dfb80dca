/*
 * Holds one recorded frame: its name, raw header bytes, captured buffers and raw metadata bytes,
 * which SceneFile writes in that order.
 */
using System;
using System.Collections.Generic;

namespace App.Mathematics;

internal sealed class FrameRecord
{
    public String Name { get; set; } = String.Empty;

    public Byte[] Header { get; set; } = Array.Empty<Byte>();

    public List<BufferRecord> Buffers { get; set; } = new();

    public Byte[] Metadata { get; set; } = Array.Empty<Byte>();
}
