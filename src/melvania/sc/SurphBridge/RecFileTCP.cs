/*
 * Sends records over a TCP NetworkStream as they arrive rather than through the base buffer. Each
 * record or comment is cut into packets of at most 32768 bytes that start with an int32 sequence
 * number m_ord and an int32 byte offset into the record. Every packet is written as an int32
 * length rounded up to 4, followed by the data, under m_lock. DoClose ends the stream with a
 * marker packet.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using System.IO;
using System.Runtime.InteropServices;
using melvania.lib.Streaming;
using melvania.lib.Gen;
using melvania.sc.ScanStreaming;

namespace melvania.sc.SurphBridge
{
  public class RecFileTCP : RecFileBuffered
  {
    private const int m_BufSize=32768;
    NetworkStream m_Net;
    BinaryWriter m_Sender;


    int m_Inpoints=0;
    int m_Outpoints=0;
    int m_DataIn=0;
    int m_DataOut=0;
    byte[] m_buf;
    int m_ord;
    bool m_writeActive=false;
    long outpackets=0;
    public int m_delayFactor=0;
    /// <summary>
    /// Here the 2 MiB size only limits how many coil points WriteCoil packs per record; packets are
    /// bounded by m_buf.
    /// </summary>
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

    public RecFileTCP(NetworkStream _stream)
    {
      m_buf=new byte[m_BufSize];

      m_Net=_stream;
      m_Sender=new BinaryWriter(m_Net);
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
    /// Builds a comment of length+16 bytes: ord, offset 0, a record header of type word 0 and
    /// length, then the low byte of each char of name and the comment bytes. For example, "abc"
    /// with a 5-byte comment gives length 8 and a 24-byte array. Each call uses up one m_ord value.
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
      // convert ascii string to packet comment
      int length=name.Length+comment.Length;
      m_DataIn+= length;

      byte[] ret=CopyCommentPrefix(name, length, comment);
      SendBytes(ret);
    }


    /// <summary>
    /// A packet of up to 32768 bytes goes out whole. A longer one sends its first 32768 bytes
    /// unchanged, since they already hold the ord/offset words, and then the rest in pieces of up
    /// to 32760 bytes, each with a new ord and its offset.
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
    /// The length comes from the record's own second int32, not from _CountBytes, and is rounded up
    /// to 4: a 13-byte payload gives (13+8+3)&amp;~3 = 24. Non-coil records go out in pieces of up
    /// to 32760 bytes, so 70000 bytes leave at offsets 0, 32760 and 65520 with consecutive ord
    /// values; a SocketException skips only that piece.
    /// </summary>
    public override unsafe void AddRaw(IntPtr _src, int _CountBytes)
    {
      m_DataIn+=_CountBytes;

      lock (m_lock)
      {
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
    /// Counts the unpadded length, rounds it up to 4 (13 becomes 16) and writes it as a prefix. The
    /// pause is 5 ms when m_delayFactor is 0, otherwise len/m_delayFactor+10 ms, e.g. 32768/1000+10
    /// = 42.
    /// </summary>
    void Send(int len)
    {
      m_DataOut+=len;
      len = (len+3) & (~3);
      m_Sender.Write(len);
      m_Sender.Write(m_buf, 0, len);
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
    /// Skips the base flush. It sends the 8-byte marker of the current ord and offset -1 with its
    /// length prefix, waits a second, and drops the writer so that Closed turns true. The
    /// NetworkStream is not closed here.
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
          m_Sender.Write(m_header);
          m_Sender.Write(m_buf, 0, m_header);
          Thread.Sleep(1000);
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
