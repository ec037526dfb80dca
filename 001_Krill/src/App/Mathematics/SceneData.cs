/*
 * Holds the captured scene: raw descriptor bytes plus its list of buffers.
 */
using System;
using System.Collections.Generic;

namespace App.Mathematics;

internal sealed class SceneData
{
    public Byte[] Descriptor { get; set; } = Array.Empty<Byte>();

    public List<BufferRecord> Buffers { get; set; } = new();
}
