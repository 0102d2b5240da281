// Shared by the stand-ins for the viewer's native libraries: the UTF-16 strings that cross from
// .NET, the buffers handed back (freed by each library's own FreeMemory export), and the data
// folders, which lie beside the stand-in itself.
#pragma once
#include <dlfcn.h>
#include <iconv.h>
#include <cstdlib>
#include <cstring>
#include <filesystem>
#include <string>

namespace fs = std::filesystem;

static std::string Convert(const char* to, const char* from, const char* in, size_t size)
{
    std::string out(size * 2 + 2, '\0');
    char* src = const_cast<char*>(in);
    char* dst = &out[0];
    size_t room = out.size();
    iconv_t cd = iconv_open(to, from);
    iconv(cd, &src, &size, &dst, &room);
    iconv_close(cd);
    out.resize(out.size() - room);
    return out;
}

static std::string ToUtf8(const char16_t* text)
{
    return Convert("UTF-8", "UTF-16LE", (const char*)text, std::char_traits<char16_t>::length(text) * 2);
}

// A new null-terminated UTF-16 copy of text, for the caller to hand back to FreeMemory.
static char16_t* NewBuffer(const std::string& text)
{
    std::string utf16 = Convert("UTF-16LE", "UTF-8", text.data(), text.size()) + std::string(2, '\0');
    return (char16_t*)memcpy(malloc(utf16.size()), utf16.data(), utf16.size());
}

static fs::path OwnFolder()
{
    Dl_info info;
    dladdr((void*)&OwnFolder, &info);
    return fs::absolute(info.dli_fname).parent_path();
}

// The folder of a ToolAssistInterop.AlveNia location, by its value; empty for one that has none.
// APPLICATION_INSTALLATION_TERRAEXPLORER (6) is the stand-in's own folder.
static fs::path LocationFolder(int location)
{
    static const char* names[] = { "", "PrivateUser", "MachineShared", "ApplicationInstallation", "SaveData", "", "", "Cache" };
    if (location == 6) {
        return OwnFolder();
    }
    if (location < 1 || location > 7 || !*names[location]) {
        return fs::path();
    }
    return OwnFolder() / "data" / names[location];
}
