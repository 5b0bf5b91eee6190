/*
 * One pooled message: its text, its sender and its timestamp.
 */
using System;

namespace SyvoTra.Module.IPCNamedPipe
{
    public class DataUnit
    {
        public DateTime DateTime { get; set; }
        public string Message { get; set; }
        public string Sender { get; set; }
    }
}
