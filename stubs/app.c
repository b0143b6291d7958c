/* Stand-in for 文档属性删除器.exe, the separate Windows app that the setup installs and that this
   project does not hold. It is native so that, under Mono, the setup can find it running by its
   process name and path; it does nothing but stay running until it is ended. */
#include <unistd.h>

int main(void)
{
    for (;;) pause();
}
