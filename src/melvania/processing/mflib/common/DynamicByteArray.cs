/*
 * Keeps one reusable byte buffer that grows on demand and is never shrunk. getArray hands out a
 * buffer of at least l bytes, dropping old contents when it grows, and at least initlen long;
 * Realloc grows to exactly l and keeps the first len bytes.
 */
using System;

using melvania.lib.Gen;

namespace melvania.processing.mflib.common
{
    public class DynamicByteArray
    {
        public DynamicByteArray(int _init)
        {
            initlen = _init;
        }

        public byte[] getArray(int l)
        {
            if (l > len)
            {
                len = Math.Max(l, initlen);
                m_arr = new byte[len];
            }
            return m_arr;
        }

        public byte[] Realloc(int l)
        {
            if (l <= len) return m_arr;
            byte[] grown = new byte[l];
            for (int i = 0; i < len; i++) grown[i] = m_arr[i];
            this.m_arr = grown;
            len = l;
            return m_arr;
        }

        public int Length
        {
            get
            {
                return len;
            }
        }

        byte[] m_arr;
        int len, initlen;

    }
}
