/*
 * Scan data for one pass: device message, master message and creation time.
 */
using System;
using Itminus.Middlewares;

namespace FenbeRen.Sharp7.Options
{
    public interface IScanContext<TDevMsg, TMstMsg> : IWorkContext
    {
        TDevMsg DevMsg { get; }
        TMstMsg MstMsg { get; }
        DateTimeOffset CreatedAt { get; }
    }

 
}
