/* Stand-in for the vic32 imaging library (a 32-bit Windows DLL these machines lack):
   only Victorversion(), which ValteVel's constructor calls. Built as libvic32.so. */
short Victorversion(void)
{
	return 0x0100;
}
