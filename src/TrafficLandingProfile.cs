/*
 * Wraps an AnimationCurve asset read by distance and lists its keys or uniform samples; with
 * applyShinkScale set, lookups divide distances by 0.1 and outputs multiply key times by 0.1.
 */
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(menuName = "TorriLio/Traffic Landing Profile")]
public class TrafficLandingProfile : ScriptableObject {
  [SerializeField] private AnimationCurve pitchCurve;
  [SerializeField] private bool applyShinkScale;

  public float Evaluate(float distanceToTouchDown) {
    if (applyShinkScale) {
      // Example: 0.5 becomes 5, undoing the 0.1 factor that SampleKeys applies to key times.
      distanceToTouchDown /= 0.1f;
    }

    return pitchCurve.Evaluate(distanceToTouchDown);
  }

  public IEnumerable<(float, float)> SampleKeys() {
    var keyframes = pitchCurve.keys;
    foreach (var curKey in keyframes) {
      float time;
      if (applyShinkScale) {
        time = curKey.time * 0.1f;
      } else {
        time = curKey.time;
      }

      yield return (time, curKey.value);
    }
  }

  public IEnumerable<(float, float)> SampleUniform(int sampleCount) {
    float start = pitchCurve.keys[0].time;
    float end = pitchCurve.keys[pitchCurve.length - 1].time;
    float sampleLen = (end - start) / sampleCount;
    for (float x = start; x < end; x += sampleLen) {
      float time;
      if (applyShinkScale) {
        time = x * 0.1f;
      } else {
        time = x;
      }

      // Evaluate divides the scaled time back by 0.1, so the curve is still read at x.
      yield return (time, Evaluate(time));
    }
  }
}
