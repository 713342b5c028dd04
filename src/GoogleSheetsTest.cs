using UnityEngine;
using SocketIOClient;
using SocketIOClient.Common;
using Newtonsoft.Json;


/// <summary>
/// Empty MonoBehaviour, with no behaviour of its own beyond its imports.
/// </summary>
public class GoogleSheetsTest : MonoBehaviour
{
    // Start is called before the first frame update
    void Start()
    {
    }

    // Update is called once per frame
    void Update()
    {

    }

}
