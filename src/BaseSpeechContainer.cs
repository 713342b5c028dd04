/*
 * Base type for speech request containers; the Google container sets service to 2.
 */
using System.Net.Http.Headers;
using UnityEngine;

public class BaseSpeechContainer
{
    public int service;
}
