using System;
using System.Collections;
using System.Collections.Concurrent;
using System.IO;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Binary WebSocket client on ClientWebSocket. Connect is a coroutine that ends once the
/// connection is open or has failed. A background loop queues each whole received message for
/// Recv. error stays null while all is well and holds the latest failure's message,
/// including the server closing the connection. Close is safe at any time and more than once; it
/// sends a close frame without waiting for the reply and sets no error.
/// </summary>
public class WebSocketHandler {
  private readonly ClientWebSocket socket = new ClientWebSocket();
  private readonly CancellationTokenSource cancel = new CancellationTokenSource();
  private readonly ConcurrentQueue<byte[]> received = new ConcurrentQueue<byte[]>();
  private readonly object sendLock = new object();
  private volatile string socketError;
  private volatile bool closed;

  public string error { get { return socketError; } }

  public IEnumerator Connect(string url) {
    Task task = null;
    try {
      task = socket.ConnectAsync(new Uri(url), cancel.Token);
    } catch (Exception e) {
      socketError = e.Message;
    }
    if (task == null) yield break;
    while (!task.IsCompleted) {
      yield return null;
    }
    if (task.IsFaulted) {
      socketError = task.Exception.GetBaseException().Message;
    } else if (task.IsCanceled || closed) {
      socketError = "connection closed";
    } else {
      Task.Run(ReceiveLoop);
    }
  }

  private async Task ReceiveLoop() {
    byte[] buffer = new byte[8192];
    MemoryStream message = new MemoryStream();
    try {
      while (true) {
        WebSocketReceiveResult result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), cancel.Token);
        if (result.MessageType == WebSocketMessageType.Close) break;
        message.Write(buffer, 0, result.Count);
        if (result.EndOfMessage) {
          received.Enqueue(message.ToArray());
          message.SetLength(0);
        }
      }
      if (!closed) socketError = "connection closed";
    } catch (Exception e) {
      if (!closed) socketError = e.GetBaseException().Message;
    }
  }

  // Waits for each send, so messages go out in call order.
  public void Send(byte[] buffer) {
    lock (sendLock) {
      if (closed) return;
      try {
        socket.SendAsync(new ArraySegment<byte>(buffer), WebSocketMessageType.Binary, true, cancel.Token).Wait();
      } catch (Exception e) {
        socketError = e.GetBaseException().Message;
      }
    }
  }

  public byte[] Recv() {
    byte[] data;
    return received.TryDequeue(out data) ? data : null;
  }

  public void Close() {
    lock (sendLock) {
      if (closed) return;
      closed = true;
      try {
        if (socket.State == WebSocketState.Open || socket.State == WebSocketState.CloseReceived) {
          socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).ContinueWith(t => socket.Dispose());
        } else {
          cancel.Cancel();
          socket.Dispose();
        }
      } catch (Exception) {
        socket.Dispose();
      }
    }
  }
}
