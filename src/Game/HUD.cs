/*
 * Shows and hides the connection controls (address input, connect button, start button and a
 * device-pick prompt) in fixed combinations and forwards the input field's text when connect is
 * clicked. The click listener is added in Awake and removed in OnDestroy, so it stays attached
 * only while this object lives. Callers pick a layout through the public Show and Switch methods,
 * and each method sets only the objects it names.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Elbevo.Game
{
    public class HUD : MonoBehaviour
    {
        [SerializeField]
        private TMP_InputField ipPort;

        [SerializeField]
        private Button startButton;

        [SerializeField]
        private Button connectButton;

        [SerializeField]
        private GameObject pickDeviceText;

        /// <summary>
        /// Receives the input field's text exactly as typed, with no parsing or validation; the
        /// null-conditional call below skips it if the event is unassigned.
        /// </summary>
        [SerializeField]
        public UnityEvent<string> connectButtonClick;

        private void Awake()
        {
            connectButton.onClick.AddListener(OnClickConnectButton);
        }

        private void OnDestroy()
        {
            // Removes the same method that Awake added, which keeps the pair balanced if the
            // button outlives this component.
            connectButton.onClick.RemoveListener(OnClickConnectButton);
        }

        public void SwitchToStartButton()
        {
            startButton.gameObject.SetActive(true);
            connectButton.gameObject.SetActive(false);
            ipPort.gameObject.SetActive(false);
        }

        public void HideDebugUi()
        {
            ShowInputDeviceText(false);
            ipPort.gameObject.SetActive(false);
            connectButton.gameObject.SetActive(false);
            startButton.gameObject.SetActive(false);
        }

        /// <summary>
        /// The input and the connect button share one visibility and the start button gets the
        /// opposite, so true shows input and connect and hides start.
        /// </summary>
        public void ShowIpPortInput(bool value)
        {
            ipPort.gameObject.SetActive(value);
            connectButton.gameObject.SetActive(value);
            startButton.gameObject.SetActive(!value);
        }

        public void ShowStartButton(bool value)
        {
            startButton.gameObject.SetActive(value);
        }

        public void ShowInputDeviceText(bool value)
        {
            pickDeviceText.SetActive(value);
        }

        private void OnClickConnectButton()
        {
            connectButtonClick?.Invoke(ipPort.text);
        }
    }
}
