/*
 * Attached to animator states, it sends EnterMessage when a state is entered and ExitMessage when
 * it is left. Each is a SendMessageUpwards call from the animator's GameObject, carrying the
 * animator, state info and layer in an AnimEventInfo.
 */
using System;
using UnityEngine;
using VeldeNia.Common;
using PathologicalGames;
using DarkConfig;


public class MessageOnAnimEvents : StateMachineBehaviour
{

    public string EnterMessage;
    public string ExitMessage;
    
    public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        TrySend(EnterMessage, animator, stateInfo, layerIndex);
    }
    public override void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        TrySend(ExitMessage, animator, stateInfo, layerIndex);
    }

    static void TrySend(string message, Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        // Empty or null names send nothing, and DontRequireReceiver keeps an unhandled message
        // from logging an error.
        if (!String.IsNullOrEmpty(message))
        {
            ((Component)animator).SendMessageUpwards(message, new AnimEventInfo() { animator = animator, stateInfo = stateInfo, layerIndex = layerIndex }, SendMessageOptions.DontRequireReceiver);
        }
    }

    public struct AnimEventInfo
    {
        public Animator animator;
        public AnimatorStateInfo stateInfo;
        public int layerIndex;
    }

}
