// Stand-in for Photon PUN, the game's network, which can't be had here: one local player whose remote
// calls run on this machine at once; calls sent buffered are kept as a player joining later would get them.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Photon.Pun;

public enum RpcTarget { AllBuffered }

public readonly record struct BufferedCall(int ViewId, string MethodName, object[] Arguments);

public static class PhotonNetwork
{
    public static bool InRoom { get; set; }

    /// <summary>
    /// The buffered calls, in the order sent, that a player joining the room now would receive.
    /// </summary>
    public static List<BufferedCall> BufferedCalls { get; } = [];

    public static void RemoveBufferedRPCs(int viewId, string methodName)
    {
        BufferedCalls.RemoveAll(call => call.ViewId == viewId && call.MethodName == methodName);
    }
}

public sealed class PhotonView : MonoBehaviour
{
    private static int lastViewId;

    public bool IsMine { get; } = true;

    public int ViewID { get; } = ++lastViewId;

    public void RPC(string methodName, RpcTarget target, params object[] parameters)
    {
        foreach (var component in gameObject.components.ToArray())
        {
            component.Call(methodName, parameters);
        }

        if (target == RpcTarget.AllBuffered)
        {
            PhotonNetwork.BufferedCalls.Add(new BufferedCall(ViewID, methodName, parameters));
        }
    }
}
