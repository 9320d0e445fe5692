using System;

namespace RamGuard {

    // عملية واحدة كما ظهرت في لقطة NtQuerySystemInformation.
    public class ProcSample {
        public int Pid, ParentPid, Threads, Session, BasePri;
        public string Name;
        public long PrivateWs, WorkingSet, PrivateBytes;
        public long CreateTime;      // FILETIME: 100 ns منذ 1601
        public long CpuTime;         // مستخدم + نواة، بوحدات 100 ns
        public ulong Cycles;
        public bool ParentAlive;
        public int Children;
    }
}
