/*
 * Abstract base that only exposes a shared 30-second default retry interval.
 */
using System;

namespace Obrotro.Xaxd.CdfCapture.Service.CaptureSessions.Utils
{
    public abstract class LazyWithRetry
    {
        public static TimeSpan DefaultRetryInterval => TimeSpan.FromSeconds(30.0);

        protected LazyWithRetry()
        {
        }
    }
}
