/*
 * Collects analytics events in a queue and posts them one by one as JSON over HTTP from Update.
 * SendEvent only enqueues, so it can be called at any time. Update does nothing until the Steam
 * manager reports initialized. After that, each frame either polls the single request in flight
 * or, when none is pending, takes the oldest event and builds its body from the Steam user id and
 * properties read from GameState, then sends it. Responses and errors are only logged.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.Assertions;
using UnityEngine.Networking;
using Mitevel.Patterns;

public class AnalyticsManager : Singleton<AnalyticsManager>
{
        [SerializeField] private string url = "https://api2.amplitude.com/2/httpapi";
        /// <summary>
        /// Inserted into every request body and replaced by *** before the body is logged.
        /// </summary>
        private string apiKey = "YOUR_AMPLITUDE_API_KEY";
        /// <summary>
        /// A non-null webRequestOperation marks the one request in flight; Update clears it
        /// together with webRequest once the request is done.
        /// </summary>
        private UnityWebRequest webRequest;
        private UnityWebRequestAsyncOperation webRequestOperation;
        private UnityWebRequestAsyncOperation identifyWebRequestOperation;
        /// <summary>
        /// First in, first out; properties is a JSON fragment that is pasted inside braces when the
        /// body is built.
        /// </summary>
        private Queue<(string name, string properties)> eventsQueue = new Queue<(string name, string properties)>();

        [SerializeField] private SteamManager _steamManager;
        [SerializeField] private GameState _gameState;

        private void Awake()
        {
                // Queued at startup and sent only once Steam is initialized.
                SendEvent("game_started", "");
        }

        /// <summary>
        /// eventProperties is inserted verbatim between braces, so pass comma-separated JSON pairs
        /// without the outer braces, such as "\"mode\":\"hard\",\"count\":3"; an empty string gives
        /// an empty object.
        /// </summary>
        public void SendEvent(string eventName, string eventProperties)
        {
                eventsQueue.Enqueue((eventName, eventProperties));
        }

        private void Update()
        {
                // Events keep accumulating in the queue while Steam is not initialized and are
                // sent afterwards in order.
                if (!_steamManager.Initialized)
                {
                        return;
                }

                //When we send a request
                if (webRequestOperation != null)
                {
                        // Wait until the request has completed
                        if (webRequestOperation.isDone)
                        {
                                //If there is any error when we make the request
                                if (webRequest.result == UnityWebRequest.Result.ConnectionError || webRequest.result == UnityWebRequest.Result.ProtocolError || webRequest.result == UnityWebRequest.Result.DataProcessingError)
                                {
                                        Debug.Log(webRequest.downloadHandler.text);
                                        Debug.LogError("<color=red>" + webRequest.error + "</color>");
                                }

                                //If the request has been sent successfully
                                else
                                {
                                        Debug.Log(webRequest.downloadHandler.text);
                                }

                                //Clean references
                                webRequestOperation = null;
                                // With both references cleared, the next frame can dequeue the
                                // next event, so requests go out strictly one after another.
                                webRequest = null;
                        }
                }

                else if (eventsQueue.Count > 0)
                {
                        // The event leaves the queue before the request is made, so a failed
                        // request is logged and the event is not queued again.
                        var eventToSend = eventsQueue.Dequeue();
                        var eventName = eventToSend.name;
                        var properties = eventToSend.properties;
                        //Create user
                        string user = "\"user_id\":\"" + _steamManager.GetObfuscatedAccountName() + "\"";
                        // Each request carries exactly one event:
                        // {"api_key":…,"events":[{"user_id":…,"user_properties":{…},"event_type":…,"event_properties":{…}}]}.
                        string postData = "{\"api_key\":\"" + apiKey + "\",\"events\":[{" + user + ","
                            + "\"user_properties\":{" + GetUserProperties() + "},"
                                + "\"event_type\":\"" + eventName + "\","
                                + "\"event_properties\":{" + properties + "}}]}";
                        // Send the event
                        Debug.Log(postData.Replace("\"api_key\":\"" + apiKey + "\"", "\"api_key\":\"***\""));
                        var encoding = Encoding.UTF8;
                        // The body is sent as raw UTF-8 bytes; the Content-Type header below
                        // declares it as JSON.
                        byte[] bytes = encoding.GetBytes(postData);

                        webRequest = new UnityWebRequest(url, "POST");
                        webRequest.uploadHandler = new UploadHandlerRaw(bytes);
                        webRequest.downloadHandler = new DownloadHandlerBuffer();
                        webRequest.SetRequestHeader("Content-Type", "application/json");

                        // Send the request
                        webRequestOperation = webRequest.SendWebRequest();
                }
        }

        /// <summary>
        /// Returns the inside of the user_properties object. build_number is always written. The
        /// other fields follow a leading comma only when GameState is initialized, and the last one
        /// has no trailing comma, so the result stays valid JSON. For example, if the game state is
        /// not initialized and the build number is 42, the result is "build_number":42.
        /// </summary>
        string GetUserProperties()
        {
                StringBuilder sb = new StringBuilder();
                sb.Append($"\"build_number\":{_gameState.GetClientVersion().buildNumber}");
                if (_gameState.isInitialized)
                {
                        sb.Append(",");
                        sb.Append($"\"days\":{_gameState.hubState.timeState.currentDay},");
                        sb.Append($"\"game_time\":{_gameState.progressionState.playerStateMetadata.GetFormattedTimePlayed()},");
                        sb.Append($"\"current_area\":\"{_gameState.hubState.currentArea.Name}\",");
                        sb.Append($"\"level\":{_gameState.characterState.characterData.LevelData.Level},");
                        sb.Append($"\"country\":\"{_steamManager.GetPlayerCountryCode()}\",");
                        sb.Append($"\"language\":\"{_steamManager.GetPlayerSteamUILanguage()}\",");
                        sb.Append($"\"save_id\":{_gameState.characterState.saveId}");
                }

                return sb.ToString();
        }
}
