using System;
using System.IO;

namespace Melralia.BravoVex.ICubeDev.DzKeyLockDotNet
{
    /// <summary>
    /// One named pipe end on System.IO.Pipes. A message is one length-prefixed UTF-8 string; the
    /// reader answers each message with one byte, which WaitForPipeDrain waits for.
    /// </summary>
    public class NamedPipe : IDisposable
    {
        /// <summary>
        /// How long a client waits for a reader before it gives up.
        /// </summary>
        private static readonly int _CONNECT_TIMEOUT_MS = 1000;
        /// <summary>
        /// This instance owns the stream and closes it in Dispose.
        /// </summary>
        private readonly System.IO.Pipes.PipeStream _Stream;

        private NamedPipe(System.IO.Pipes.PipeStream stream)
        {
            _Stream = stream;
        }

        /// <summary>
        /// INBOUND, OUTBOUND and DUPLEX have the values of In, Out and InOut.
        /// </summary>
        private static System.IO.Pipes.PipeDirection ToPipeDirection(PipeDirection direction)
        {
            // The mask drops any bits outside PIPE_ACCESS_DUPLEX before the cast.
            return (System.IO.Pipes.PipeDirection)(direction & PipeDirection.PIPE_ACCESS_DUPLEX);
        }

        /// <summary>
        /// Returns null when no reader is listening within the timeout.
        /// </summary>
        public static NamedPipe CreateClient(string name, PipeDirection direction)
        {
            System.IO.Pipes.NamedPipeClientStream client = new System.IO.Pipes.NamedPipeClientStream(".", name, ToPipeDirection(direction));
            try
            {
                // Only a timeout is turned into null. Other exceptions reach the caller.
                client.Connect(_CONNECT_TIMEOUT_MS);
            }
            catch (TimeoutException)
            {
                client.Dispose();
                return null;
            }
            return new NamedPipe(client);
        }

        public static NamedPipe CreateServer(string name, PipeDirection direction)
        {
            // Returns immediately, so call WaitForConnection before reading or writing.
            return new NamedPipe(new System.IO.Pipes.NamedPipeServerStream(name, ToPipeDirection(direction)));
        }

        public bool IsConnected
        {
            get { return _Stream.IsConnected; }
        }

        /// <summary>
        /// Valid only on an instance made by CreateServer. A client instance throws
        /// InvalidCastException.
        /// </summary>
        public void WaitForConnection()
        {
            ((System.IO.Pipes.NamedPipeServerStream)_Stream).WaitForConnection();
        }

        public void WriteString(string message)
        {
            // The writer is left undisposed because disposing it would close the shared stream.
            // Write(string) puts a 7-bit encoded length before the UTF-8 bytes.
            new BinaryWriter(_Stream).Write(message);
            _Stream.Flush();
        }

        /// <summary>
        /// Reads one message and tells the writer that it has been taken.
        /// </summary>
        public string ReadString()
        {
            string message = new BinaryReader(_Stream).ReadString();
            // Requires a direction that lets this end write.
            _Stream.WriteByte(1);
            _Stream.Flush();
            return message;
        }

        /// <summary>
        /// Waits until the reader has taken the message.
        /// </summary>
        public void WaitForPipeDrain()
        {
            // At end of stream ReadByte returns -1, which is discarded, so a closed pipe also ends
            // the wait.
            _Stream.ReadByte();
        }

        public void Dispose()
        {
            _Stream.Dispose();
        }
    }
}
