/* Stand-in for Windows' winmm.dll (not the real library): World.StartAll/StopAll call
   timeBeginPeriod/timeEndPeriod through DllImport("winmm.dll"). Off Windows there is no system
   timer resolution to set, so both only report success (0, TIMERR_NOERROR), as the real ones do. */
unsigned int timeBeginPeriod(unsigned int uPeriod)
{
    (void)uPeriod;
    return 0;
}

unsigned int timeEndPeriod(unsigned int uPeriod)
{
    (void)uPeriod;
    return 0;
}
