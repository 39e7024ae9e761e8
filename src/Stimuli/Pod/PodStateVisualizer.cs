/*
 * Unity component that opens up to two raw serial ports, shows each port's incoming text in its
 * own window and sends typed lines when Return is pressed. Start binds panel A to the fourth and
 * panel B to the fifth name from SerialPort.GetPortNames. A missing or unopenable port disables
 * that panel's input field. Update polls both ports every frame, and OnDestroy closes whichever
 * ports were opened.
 */
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using System.IO.Ports;

namespace Stimuli.Pod
{
    public class PodStateVisualizer : MonoBehaviour
    {
        [SerializeField] Text titleA;
        [SerializeField] Text titleB;
        [SerializeField] Text outputWindowA;
        [SerializeField] Text outputWindowB;
        [SerializeField] InputField inputWindowA;
        [SerializeField] InputField inputWindowB;
        /// <summary>
        /// Stay null when the matching port is missing or failed to open; Update and OnDestroy
        /// check for null before using them.
        /// </summary>
        SerialPort portA;
        SerialPort portB;

        void Start()
        {
            var ports = SerialPort.GetPortNames();
            try
            {
                // Index 3 exists only when at least four names are reported; with exactly four,
                // panel A opens and panel B is disabled. Both ports open at 19200 baud.
                if (ports.Length > 3)
                {
                    titleA.text = ports[3];
                    portA = new SerialPort(ports[3], 19200);
                    portA.Open();
                }
                else
                {
                    titleA.text = "Disabled";
                    inputWindowA.interactable = false;
                }
            }
            catch
            {
                // A failure on port A is swallowed without logging, unlike panel B, and leaves the
                // panel disabled.
                portA = null;
                titleA.text = "Disabled";
                inputWindowA.interactable = false;
            }
            try
            {
                if (ports.Length > 4)
                {
                    titleB.text = ports[4];
                    portB = new SerialPort(ports[4], 19200);
                    portB.Open();
                }
                else
                {
                    titleB.text = "Disabled";
                    inputWindowB.interactable = false;
                }
            }
            catch (System.Exception e)
            {
                Debug.Log(e);
                portB = null;
                titleB.text = "Disabled";
                inputWindowB.interactable = false;
            }
        }

        void Update()
        {
            // One Return press checks both fields, so text in both fields is sent to both ports in
            // the same frame. Whitespace-only text is neither sent nor cleared.
            if (Input.GetKeyDown(KeyCode.Return) && !string.IsNullOrWhiteSpace(inputWindowA.text))
            {
                SendCOMMessageA(inputWindowA.text);
                inputWindowA.text = "";
            }
            if (Input.GetKeyDown(KeyCode.Return) && !string.IsNullOrWhiteSpace(inputWindowB.text))
            {
                SendCOMMessageB(inputWindowB.text);
                inputWindowB.text = "";
            }

            if (portA != null)
            {
                // Reads exactly the bytes available this frame and appends them. Each CR is turned
                // into LF, so a CRLF pair becomes two line breaks.
                if (portA.BytesToRead > 0)
                {
                    var data = new byte[portA.BytesToRead];
                    portA.Read(data, 0, data.Length);
                    var str = Encoding.UTF8.GetString(data);
                    outputWindowA.text += str.Replace('\r', '\n');
                }
            }
            if (portB != null)
            {
                if (portB.BytesToRead > 0)
                {
                    var data = new byte[portB.BytesToRead];
                    portB.Read(data, 0, data.Length);
                    var str = Encoding.UTF8.GetString(data);
                    outputWindowB.text += str.Replace('\r', '\n');
                }
            }
        }

        void OnDestroy()
        {
            portA?.Close();
            portB?.Close();
        }

        /// <summary>
        /// Adds CRLF to each line sent. portA must not be null here; Start makes input field A
        /// non-interactable whenever the port was not opened.
        /// </summary>
        private void SendCOMMessageA(string message)
        {
            var msg = Encoding.UTF8.GetBytes(message + "\r\n");
            portA.Write(msg, 0, msg.Length);
        }
        private void SendCOMMessageB(string message)
        {
            var msg = Encoding.UTF8.GetBytes(message + "\r\n");
            portB.Write(msg, 0, msg.Length);
        }
    }
}
