/*
 * Bundles what a connection needs: a target URI, network credentials and a timeout.
 */
using System;
using System.Net;

namespace AlmeLio.Onvif
{
    public interface IConnectionParameters
    {
        Uri ConnectionUri { get; }
        NetworkCredential Credentials { get; }
        TimeSpan ConnectionTimeout { get; }
    }
}
