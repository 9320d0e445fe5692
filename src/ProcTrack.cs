using System;

namespace RamGuard {

    // ما يتذكّره المحرك عن عملية بين دورة وأخرى.
    public class ProcTrack {
        public string Name;
        public long CreateTime;
        public DateTime FirstSeen, LastBusy, LastAlive, LastActive, LastTrim, BgSince;
        public long LastCpu;
        public ulong LastCycles;
        public double CpuCore, CpuAvg, GrowMbMin;
        public long G0, G1;          // حجزان بينهما 60 ث على الأقل
        public DateTime T0, T1;
        public int Seen;
        public int Kind;             // 1 تبويب، 2 غيره، 0 لا نعرف بعد
    }
}
