/*
 * Sends one hardcoded test event to the Amplitude HTTP API as a JSON POST when the component
 * starts, then logs the response body and, on failure, the error message.
 */
using System.Collections;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

public class DebugAmplitudeAPICall : MonoBehaviour
{
    [SerializeField] private string apiUrl = "https://api2.amplitude.com/2/httpapi";

    /// <summary>
    /// Unity runs an IEnumerator Start as a coroutine, so yielding on the request suspends only
    /// this object until the response arrives; the using block disposes the request after the
    /// logging.
    /// </summary>
    IEnumerator Start()
    {
        string jsonBody = "{\"api_key\":\"YOUR_AMPLITUDE_API_KEY\",\"events\":[{\"user_id\":\"15315215431351\",\"event_type\":\"test_connexion\",\"event_properties\":{\"testInt\":450,\"testBool\":false,\"testString\":\"This test works\"}}]}";

        // Convert the JSON body to bytes
        byte[] jsonBodyBytes = Encoding.UTF8.GetBytes(jsonBody);

        // Create the unity web request
        using (UnityWebRequest www = new UnityWebRequest(apiUrl, "POST"))
        {
            www.uploadHandler = new UploadHandlerRaw(jsonBodyBytes);
            www.downloadHandler = new DownloadHandlerBuffer();
            www.SetRequestHeader("Content-Type", "application/json");

            yield return www.SendWebRequest();
            Debug.Log(www.downloadHandler.text);

            // The body was already logged above, so a failed request logs both the body and the
            // error.
            if (www.isNetworkError || www.isHttpError)
            {
                Debug.Log(www.error);
            }
            else
            {
                Debug.Log(www.downloadHandler.text);
            }
        }
    }
}
