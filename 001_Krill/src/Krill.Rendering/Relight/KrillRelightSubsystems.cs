/*
 * Couples the relight proxy manager and mesh harvester to an on/off toggle and to Rhino document
 * events. Enabling subscribes to close and end-open events once, then starts the proxy manager
 * before the harvester; disabling or closing stops them in reverse order and queues a clear-all
 * upload.
 */
using Krill.Data;
using Rhino;

namespace Krill.Rendering.Relight;

public static class KrillRelightSubsystems
{
	/// <summary>
	/// Keeps repeated enables from subscribing the handlers twice.
	/// </summary>
	private static bool documentEventsHooked;

	public static void OnToggled(RhinoDoc? doc, bool enabled)
	{
		if (enabled)
		{
			if (!documentEventsHooked)
			{
				RhinoDoc.CloseDocument += OnCloseDocument;
				RhinoDoc.EndOpenDocument += OnEndOpenDocument;
				documentEventsHooked = true;
			}
			KrillRelightProxyManager.Start(doc);
			KrillRelightMeshHarvester.Start(doc);
			return;
		}
		if (documentEventsHooked)
		{
			RhinoDoc.CloseDocument -= OnCloseDocument;
			RhinoDoc.EndOpenDocument -= OnEndOpenDocument;
			documentEventsHooked = false;
		}
		KrillRelightMeshHarvester.Stop();
		KrillRelightProxyManager.Stop(doc);
		KrillRelightState.PendingUploads.Enqueue(new KrillRelightState.ClearAllPayload());
	}

	private static void OnCloseDocument(object? sender, DocumentEventArgs e)
	{
		KrillRelightMeshHarvester.Stop();
		KrillRelightProxyManager.Stop(e.Document);
		KrillRelightState.PendingUploads.Enqueue(new KrillRelightState.ClearAllPayload());
	}

	private static void OnEndOpenDocument(object? sender, DocumentOpenEventArgs e)
	{
		// Merged and reference opens leave the running subsystems alone; only a full open while
		// relight is enabled restarts them on the new document.
		if (KrillRelightState.RelightEnabled && !e.Merge && !e.Reference)
		{
			KrillRelightMeshHarvester.Stop();
			KrillRelightProxyManager.Stop(null);
			KrillRelightProxyManager.Start(e.Document);
			KrillRelightMeshHarvester.Start(e.Document);
		}
	}
}
