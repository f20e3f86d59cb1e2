/*
 * Two wall write modes; Additive is the zero default.
 */
using UnityEngine;

public enum WallWriteType {
	Additive,
	Exclusive
}
