/*
 * Sends records as UDP datagrams to one endpoint instead of buffering them. Records and comments
 * are split into datagrams of at most 32768 bytes, each beginning with an int32 sequence number
 * m_ord and an int32 byte offset into the record. Sending happens under m_lock with a pause after
 * each datagram. Closing sends a marker datagram whose offset is -1.
 */
using System;
using System.Net.Sockets;
using System.Net;
using System.Threading;
using System.IO;
using System.Runtime.InteropServices;
using melvania.lib.Streaming;
using melvania.lib.Gen;
using melvania.sc.ScanStreaming;

namespace melvania.sc.SurphBridge
{
  public class RecFileUDP : RecFileBuffered
  {
    private const int m_BufSize=32768;
    UdpClient m_Sender;
    IPEndPoint m_EndPoint;

    int m_Inpoints=0;
    int m_Outpoints=0;
    int m_DataIn=0;
    int m_DataOut=0;
    byte[] m_buf;
    int m_ord;
    bool m_writeActive=false;
    long outpackets=0;
    public int m_delayFactor=0;
    public override int BufSize 
    { 
      get { 
        return 2097152;
      }
    }

    public int DecimationFactor
    {
      set {m_drate=value;} 
      get {return m_drate;}
    }

    public override string FileName
    {
      get {return null;}
      protected set {}
    }

    int m_drate=1;
    int m_header=8; // bytes to add to indicate order and buffer position

    public RecFileUDP(IPAddress _ip, int _port)
    {
      m_buf=new byte[m_BufSize];
      // Connect fixes the default remote endpoint, so Send can later be called without one; no
      // data is sent here.
      m_Sender=new UdpClient();
      // create udp connection
      m_EndPoint = new IPEndPoint(_ip, _port);
      m_Sender.Connect(m_EndPoint);
      m_writeActive=false;
    }

    public override void PrintStatistics(TextWriter _tw)
    {
      _tw.WriteLine("Statistics for RecFileUDP: Inpoints {0} Outpoints {1} DecimationFactor {2}", m_Inpoints, m_Outpoints, DecimationFactor);
      _tw.WriteLine("     Received {0} bytes, sent {1} bytes in {2} records", m_DataIn, m_DataOut, m_ord);
    }

    protected override void WriteBuf(int _lbuf)
    {
      throw new Exception("Not implemented in RecFileUDP");
    }


    public override void Add(RecType ty, IntPtr data, int len) 
    {
      throw new Exception("Not implemented in RecFileUDP");
    }


    /// <summary>
    /// The header words are ord, offset 0, a type word 0 and the payload length, so the array is
    /// length+16 bytes. Chars are cut to their low byte, and copying of comment bytes stops at the
    /// end of the array.
    /// </summary>
    unsafe byte[] CopyCommentPrefix(string name, int length, byte[] _comment=null)
    {
      WaitForEnd();
      int o;
      int n=length+8+m_header;
      byte[] ret=new byte[n];

      fixed(byte* dest=ret)
      {
        int* d=(int*)dest;

        if (m_header != 0)
        {
          *d++=m_ord;
          *d++=0;
          *d++=0;
          *d++=length;
          o=16;
          m_ord++;
        }
        else
        {
          *d++=0;
          *d++=length;
          o=8;
        }

        // string
        foreach(char c in name)
          ret[o++]=(byte)c;

        // binary in record comment
        if (_comment!=null)
        {
          for(int i=0; (o< ret.Length && i<_comment.Length);)
            ret[o++]=_comment[i++];
        }

        return ret;
      }
    }

    public override void AddComment(string name, byte[] comment)
    {
      // This overload holds m_lock while m_ord is taken, and SendBytes re-enters the same
      // reentrant lock without blocking.
      lock (m_lock)
      {
        // convert ascii string to packet comment
        int length=name.Length+comment.Length;
        m_DataIn+= length;

        byte[] ret=CopyCommentPrefix(name, length, comment);
        SendBytes(ret);
      }
    }


    /// <summary>
    /// For example, a 70000-byte comment sends bytes 0..32767 unchanged, then pieces at offsets
    /// 32768 (32760 bytes) and 65528 (the last 4472 bytes), each after a fresh 8-byte ord/offset
    /// header. A SocketException drops only that piece.
    /// </summary>
    public unsafe void SendBytes(byte[] comment)
    {
      lock (m_lock)
      {
        int first=m_buf.Length;
        if (comment.Length<=first)
        {
          Array.Copy(comment, 0, m_buf, 0, comment.Length);
          Send(comment.Length);
        }
        else
        {
          Array.Copy(comment, 0, m_buf, 0, first);
          Send(m_buf.Length);
          for(int i=first; i<comment.Length; )
          {
            int next=Math.Min(comment.Length-i, m_buf.Length-m_header);
            Array.Copy(comment, i, m_buf, m_header, next);
            // set ord, offset
            fixed(byte* buf=m_buf)
            {
              int* s=(int*)buf;
              *s++=m_ord;
              m_ord++;
              *s=i;
            }
            try
            {
              Send(next+m_header);
              outpackets++;
            }
            catch(SocketException)
            {
            }
            i+=next;
          }
        }
      }
    }

    public override void AddComment(string s)
    {
      lock (m_lock)
      {
        int length = s.Length;
        m_DataIn += length;
        byte[] comment = CopyCommentPrefix(s, length, null);
        SendBytes(comment);
      }
    }

    /// <summary>
    /// The record's second int32 gives its payload length, which is padded together with the 8-byte
    /// header to a multiple of 4. Coil records are passed to WriteCoil before anything is sent;
    /// others go out in 32760-byte pieces with rising ord.
    /// </summary>
    public override unsafe void AddRaw(IntPtr _src, int _CountBytes)
    {
      lock (m_lock)
      {
        m_DataIn+=_CountBytes;
        RecType ty=(RecType)(*(int*)_src);
        int packetlen=*(((int*)_src)+1); // payload len
        int lenok=(packetlen+8+3) & (~3);

        if (ty==RecType.T_CoilValue)
        {
          WriteCoil(_src);
          return;
        }

        for(int i=0; i<lenok; )
        {
          int next=Math.Min(lenok-i, m_buf.Length-m_header);
          Marshal.Copy(_src+i, m_buf, m_header, next);
          // set ord, offset
          fixed(byte* buf=m_buf)
          {
            int* s=(int*)buf;
            *s++=m_ord;
            *s=i;
          }
          try
          {
            Send(next+m_header);
            outpackets++;
          }
          catch(SocketException)
          {
          }

          i+=next;
          m_ord++;
        }
      }
    }

    /// <summary>
    /// Each call sends one datagram taken from the start of m_buf, with the length rounded up to 4
    /// (9 bytes become 12). The sleep of 5 ms, or len/m_delayFactor+10 ms, spaces the datagrams
    /// out.
    /// </summary>
    void Send(int len)
    {
      m_DataOut+=len;
      len = (len+3) & (~3);
      m_Sender.Send(m_buf, len);
      outpackets++;
      
      if(m_delayFactor == 0) 
      {
        Thread.Sleep(5);
      } 
      else 
      {
        Thread.Sleep(len/m_delayFactor + 10);
      }
      
    }

    protected override void WaitForEnd()
    {
      if (!m_writeActive) return;
      m_writeActive=false;
    }

    /// <summary>
    /// Sends the 8-byte marker of the current ord and offset -1, waits one second, then closes and
    /// clears the UdpClient. After that, Closed returns true and a second DoClose sends nothing.
    /// </summary>
    public override unsafe void DoClose()
    {
      lock(m_lock)
      {
        // send remaining buffer
        if (m_Sender!=null)
        {
          // marker
          fixed(byte* lbuf=m_buf)
          {
            int* src=(int*)lbuf;
            *src++=m_ord;
            *src++=-1;
          }
          m_Sender.Send(m_buf, m_header);
          Thread.Sleep(1000);
          m_Sender.Close();
        }

        m_Sender=null;
      }
    }
    public override bool Closed()
    {
      return m_Sender==null;
    }
  }
}
