/*
 * Turns native data-channel callbacks into managed events, each tagged with the channel's label.
 * The label is read once in the constructor and reused for every event. Incoming messages are
 * copied from native memory into a managed array; channels whose label begins with "talk" pass the
 * raw bytes on, and all others pass the bytes decoded as UTF-8 text.
 */
using System.Runtime.InteropServices;
using System.Text;
using AlmeLio.Server.WebRTC;
using Pixiv.Webrtc;

namespace AlmeLio.WebRTC.observers
{
    internal sealed class DataChannelObserver : IManagedDataChannelObserver
    {
        private readonly string _label;
        public event OnCallbackDataMessage OnDataChannelMessage;
        public event OnCallbackBinaryMessage OnDataChannelBinaryMessage;
        public event OnCallbackBufferedAmountChange OnDataChannelBufferedAmountChanged;
        public event OnCallbackDataChannelStateChange OnDataChannelStateChanged;

        public DataChannelObserver(DisposableDataChannelInterface DataChannel)
        {
            this.DataChannel = DataChannel;
            _label = this.DataChannel.Label();
        }

        public DisposableDataChannelInterface DataChannel { get; }

        public void OnBufferedAmountChange(ulong sent_data_size)
        {
            OnDataChannelBufferedAmountChanged?.Invoke(_label, sent_data_size);
        }

        public void OnMessage(bool binary, nint data, int data_size)
        {
            byte[] pback = new byte[data_size];
            // Copies the data so the array stays valid after the native buffer is released when
            // the callback returns.
            Marshal.Copy(data, pback, 0, data_size);
            // The choice between raw bytes and text depends only on the label, not on the binary
            // argument.
            if (_label.StartsWith("talk"))
            {
                OnDataChannelBinaryMessage?.Invoke(_label, pback);
            }
            else
            {
                string stringMessage = Encoding.UTF8.GetString(pback);
                OnDataChannelMessage?.Invoke(_label, stringMessage);
            }
        }

        public void OnStateChange()
        {
            // The channel's status is cast to uint so listeners get it as a number.
            var state = (uint)DataChannel.Status();
            OnDataChannelStateChanged?.Invoke(_label, state);
        }
    }
}
