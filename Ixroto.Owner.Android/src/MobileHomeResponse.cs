/*
 * Carries the home-screen payload: generation time, a period label defaulting to "7d", metrics,
 * alerts and staff status, with the metrics object and both lists initialized so none start null.
 */
using System;
using System.Collections.Generic;
using Ixroto.Owner.Android;

namespace Ixroto.Owner.Android
{
    public sealed class MobileHomeResponse
    {
        public DateTimeOffset GeneratedAtUtc { get; set; }
        public string Period { get; set; } = "7d";
        public MobileMetrics Metrics { get; set; } = new();
        public List<MobileAlert> Alerts { get; set; } = new();
        public List<StaffStatus> Staff { get; set; } = new();
    }
}
