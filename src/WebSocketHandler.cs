using System.Collections;

/// <summary>
/// Every member is a no-op: Connect finishes at once, Recv always returns null and error is always
/// null.
/// </summary>
public class WebSocketHandler {
  public IEnumerator Connect(string mUrl) {yield break;}
  public void Send(byte[] buffer) { }
  public byte[] Recv() { return null; }
  public void Close() { }
  public string error { get { return null; } }
}
