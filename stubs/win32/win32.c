/* Stand-in on Linux for the Windows calls the game makes: kernel32 SetDllDirectory, user32 MessageBeep, ucrtbase _controlfp_s. */
#include <uchar.h>
#if defined(__x86_64__)
#include <xmmintrin.h>
#endif

/* Windows' control-word bits. */
#define EM_INEXACT 0x01u
#define EM_UNDERFLOW 0x02u
#define EM_OVERFLOW 0x04u
#define EM_ZERODIVIDE 0x08u
#define EM_INVALID 0x10u
#define EM_DENORMAL 0x00080000u
#define RC_DOWN 0x100u
#define RC_UP 0x200u
#define RC_CHOP 0x300u
#define DN_FLUSH 0x01000000u                       /* flush denormal operands and results */
#define DN_FLUSH_OPERANDS_SAVE_RESULTS 0x02000000u /* operands only */
#define DN_SAVE_OPERANDS_FLUSH_RESULTS 0x03000000u /* results only */
#define MCW_DN 0x03000000u

/* The game sets the directory so Windows finds its plugins; here the program that starts the
   game resolves library names itself, so there is nothing to change. Succeeds (BOOL TRUE). */
int SetDllDirectory(const char16_t *path)
{
    (void)path;
    return 1;
}

/* No sound: a beep would only disturb the game's own output. Succeeds. */
int MessageBeep(unsigned int type)
{
    (void)type;
    return 1;
}

/* Changes the bits of this thread's floating-point control state that mask selects. Only the
   denormal bits (MCW_DN) are applied, the only ones the game sets. The word given back, in
   Windows' bits, is read from the CPU: denormal mode, rounding mode and exception masks. Other
   CPUs than x86-64 and aarch64 change nothing and report zero. */
int _controlfp_s(unsigned int *current, unsigned int newValue, unsigned int mask)
{
    unsigned int dn = newValue & mask & MCW_DN, w = 0;
#if defined(__x86_64__)
    /* MXCSR: FTZ flushes results (bit 15), DAZ operands (bit 6). */
    unsigned int csr = _mm_getcsr();
    if (mask & MCW_DN)
    {
        csr &= ~0x8040u;
        if (dn == DN_FLUSH || dn == DN_SAVE_OPERANDS_FLUSH_RESULTS) csr |= 0x8000u;
        if (dn == DN_FLUSH || dn == DN_FLUSH_OPERANDS_SAVE_RESULTS) csr |= 0x40u;
        _mm_setcsr(csr);
    }
    int ftz = (csr & 0x8000u) != 0, daz = (csr & 0x40u) != 0;
    w = ftz && daz ? DN_FLUSH : daz ? DN_FLUSH_OPERANDS_SAVE_RESULTS : ftz ? DN_SAVE_OPERANDS_FLUSH_RESULTS : 0;
    /* Exception masks at bits 7..12 (invalid, denormal, zero-divide, overflow, underflow,
       inexact); rounding at bits 13-14 in Windows' order (down 1, up 2, chop 3). */
    if (csr & 0x0080u) w |= EM_INVALID;
    if (csr & 0x0100u) w |= EM_DENORMAL;
    if (csr & 0x0200u) w |= EM_ZERODIVIDE;
    if (csr & 0x0400u) w |= EM_OVERFLOW;
    if (csr & 0x0800u) w |= EM_UNDERFLOW;
    if (csr & 0x1000u) w |= EM_INEXACT;
    w |= ((csr >> 13) & 3u) << 8;
#elif defined(__aarch64__)
    /* FPCR: FZ (bit 24) flushes operands and results alike, so any flushing mode sets it. */
    unsigned long fpcr;
    __asm__ volatile("mrs %0, fpcr" : "=r"(fpcr));
    if (mask & MCW_DN)
    {
        fpcr = dn ? fpcr | (1ul << 24) : fpcr & ~(1ul << 24);
        __asm__ volatile("msr fpcr, %0" : : "r"(fpcr));
    }
    if (fpcr & (1ul << 24)) w |= DN_FLUSH;
    /* Trap enables at bits 8..12 (invalid, zero-divide, overflow, underflow, inexact) and 15
       (denormal): an exception is masked when it does not trap. Rounding at bits 22-23:
       nearest 0, up 1, down 2, zero 3. */
    if (!(fpcr & (1ul << 8))) w |= EM_INVALID;
    if (!(fpcr & (1ul << 9))) w |= EM_ZERODIVIDE;
    if (!(fpcr & (1ul << 10))) w |= EM_OVERFLOW;
    if (!(fpcr & (1ul << 11))) w |= EM_UNDERFLOW;
    if (!(fpcr & (1ul << 12))) w |= EM_INEXACT;
    if (!(fpcr & (1ul << 15))) w |= EM_DENORMAL;
    static const unsigned int rc[4] = { 0, RC_UP, RC_DOWN, RC_CHOP };
    w |= rc[(fpcr >> 22) & 3u];
#else
    (void)dn;
#endif
    if (current) *current = w;
    return 0;
}
