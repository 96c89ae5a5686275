/*
 * Generic stream interfaces whose disposable writers and readers copy count elements of T to or
 * from a caller's array, starting at offset.
 */
using System;

namespace AlmeLio.Onvif
{
    public interface IInputStream<T>
    {
        IStreamWriter<T> CreateWriter();
    }

    public interface IOutputStream<T>
    {
        IStreamReader<T> CreateReader();
    }

    public interface IStreamWriter<T> : IDisposable
    {
        void Write(T[] buffer, int offset, int count);
    }

    public interface IStreamReader<T> : IDisposable
    {
        int Read(T[] buffer, int offset, int count);
    }
}
