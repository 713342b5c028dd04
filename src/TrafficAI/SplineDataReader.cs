/*
 * Unity component that caches the Spline of the SplineContainer on its own GameObject when Start
 * runs. The bool flags, delta and lerpFloat are inspector and instance state kept next to that
 * spline.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Splines;
using UnityEngine.Splines.Interpolators;

namespace TrafficAI
{
    public class SplineDataReader : MonoBehaviour
    {
        Spline spline; //the spline to acess
        [SerializeField] bool horizontalSpeed;
        [SerializeField] bool verticalSpeed;
        [SerializeField] bool maxPitch;
        [SerializeField] bool maxBank;
        [SerializeField] bool extraPitch;
        [SerializeField] bool travelTime;

        [SerializeField, Range(0f, 1f)] float delta;
        readonly LerpFloat lerpFloat = new();


        void Start()
        {
            // Needs a SplineContainer on the same GameObject, or this line throws.
            spline = GetComponent<SplineContainer>().Spline;
        }
    }
}
