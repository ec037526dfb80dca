/*
 * Scene provider that fills caller-supplied lists with instance descriptions and global volumes.
 */
using System.Collections.Generic;
using Krill.Domain;

namespace Krill.Runtime.Scene;

public interface IKrillSceneSource
{
    void CollectInstances(List<KrillSceneInstanceDesc> sink);
    void CollectGlobalVolumes(List<KrillVolume> sink);
}
