/*
 * UnityEvent types that pass a Color or three floats to listeners.
 */
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

[Serializable]
public class ColorChangedEvent : UnityEvent<Color>
{
}

public class HSVChangedEvent : UnityEvent<float, float, float>
{
}
