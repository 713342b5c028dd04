/*
 * Holds two static settings that any code can reassign at runtime.
 */
using UnityEngine;

public static class SplineWindowConfig {
  public static float WindowSeconds = 7200;
  public static float ArrivalTriggerMultiplier = 1.2f;
}
