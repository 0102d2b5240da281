// Stand-in for the viewer's TerraExplorerUtils.dll: the exports that DotNetWELLAVO7 and
// ToolAssistInterop call. There is no COM here, so registering the MPT creator's components only
// hands out a handle and takes it back.
#include "StubCommon.h"
#include <mutex>
#include <set>

static std::mutex lock_;
static std::set<intptr_t> registrations;
static intptr_t lastRegistration = 0;

extern "C" {

intptr_t RegisterWELLAVOComponents()
{
    std::lock_guard<std::mutex> hold(lock_);
    registrations.insert(++lastRegistration);
    return lastRegistration;
}

int UnregisterWELLAVOComponents(intptr_t dllInstance)
{
    std::lock_guard<std::mutex> hold(lock_);
    return registrations.erase(dllInstance) ? 1 : 0;
}

// The DLL is <TXF name>.dll in the tool's folder under the application-installation data folder.
char16_t* ToolAssist_FindC2MPDLL(const char16_t* toolName, const char16_t* inFileName)
{
    fs::path dll = LocationFolder(3) / ToUtf8(toolName) / (ToUtf8(inFileName) + ".dll");
    return NewBuffer(fs::is_regular_file(dll) ? dll.string() : "");
}

// SGWorld65 is the oldest globe interface the library uses.
int SupportsTE(int vMajor, int vMinor, int vBuild)
{
    return vMajor > 6 || (vMajor == 6 && vMinor >= 5);
}

void ToolAssist_FreeMemory(void* buf)
{
    free(buf);
}

}
