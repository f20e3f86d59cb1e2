/*
 * ModalAI extends AI without adding any members.
 */
using UnityEngine;

public class ModalAI : AI
{
}
