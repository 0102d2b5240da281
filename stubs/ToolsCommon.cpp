// Stand-in for the viewer's ToolsCommon.dll: the exports that ToolAssistInterop and
// JalvoRio.SessionManagerInterop call. Screen overlays, which the viewer's renderer draws, are
// only recorded. Configuration and log files are written to the private-user data folder.
#include "StubCommon.h"
#include <algorithm>
#include <fstream>
#include <map>
#include <mutex>
#include <regex>
#include <vector>

typedef void (*PathCallback)(const char16_t* path);
typedef void (*PropertyCallback)(const char16_t* propertyName);

struct Tool
{
    std::string name;
    std::map<std::string, std::string> values;
};

struct Overlay
{
    std::string id, imageName, treeItemName, groupId;
    int screenPosition, horizontalUnit, verticalUnit;
    double horizontalSize, verticalSize;
};

struct Session
{
    std::string context;
};

struct Listener
{
    Session* session;
    std::string propertyName;
    PropertyCallback callback;
};

static std::mutex lock_;
static std::vector<Overlay> overlays;
static std::map<std::string, std::map<std::string, std::string>> contexts;
static std::vector<Listener> listeners;

// One key=value line a configured value.
static fs::path ConfigurationFile(const Tool* tool)
{
    return LocationFolder(1) / (tool->name + ".cfg");
}

static std::map<std::string, std::string> ReadConfiguration(const Tool* tool)
{
    std::map<std::string, std::string> values;
    std::ifstream file(ConfigurationFile(tool));
    std::string line;
    while (std::getline(file, line)) {
        size_t at = line.find('=');
        if (at != std::string::npos) {
            values[line.substr(0, at)] = line.substr(at + 1);
        }
    }
    return values;
}

// AVAILABLE_TERRAEXPLORER_DATA (5) takes the first of the private-user, machine-shared and
// application-installation data folders that holds the path, else the private-user one.
static char16_t* DataPath(const char16_t* path, int location)
{
    std::string name = ToUtf8(path);
    if (location == 5) {
        location = 1;
        for (int each = 3; each >= 1; --each) {
            if (fs::exists(LocationFolder(each) / name)) {
                location = each;
            }
        }
    }
    fs::path folder = LocationFolder(location);
    return NewBuffer(folder.empty() ? "" : (folder / name).string());
}

// Calls, outside the lock, every listener of the session's context to that property.
static void RaisePropertyEvent(Session* session, const std::string& propertyName)
{
    std::vector<PropertyCallback> callbacks;
    {
        std::lock_guard<std::mutex> hold(lock_);
        for (const Listener& listener : listeners) {
            if (listener.session->context == session->context && listener.propertyName == propertyName) {
                callbacks.push_back(listener.callback);
            }
        }
    }
    char16_t* name = NewBuffer(propertyName);
    for (PropertyCallback callback : callbacks) {
        callback(name);
    }
    free(name);
}

extern "C" {

void* ToolAssist_GetInterface()
{
    return new Tool();
}

void ToolAssist_ReleaseInterface(void* obj)
{
    delete (Tool*)obj;
}

void ToolAssist_FreeMemory(void* buf)
{
    free(buf);
}

int ToolAssist_SetToolName(Tool* tool, const char16_t* toolName)
{
    tool->name = ToUtf8(toolName);
    return 1;
}

int ToolAssist_SetConfiguredValue(Tool* tool, const char16_t* keyPath, const char16_t* value)
{
    tool->values[ToUtf8(keyPath)] = ToUtf8(value);
    return 1;
}

char16_t* ToolAssist_GetConfiguredValue(Tool* tool, const char16_t* keyPath)
{
    std::string key = ToUtf8(keyPath);
    if (tool->values.count(key)) {
        return NewBuffer(tool->values[key]);
    }
    std::lock_guard<std::mutex> hold(lock_);
    return NewBuffer(ReadConfiguration(tool)[key]);
}

int ToolAssist_SaveConfiguration(Tool* tool)
{
    std::lock_guard<std::mutex> hold(lock_);
    std::map<std::string, std::string> values = ReadConfiguration(tool);
    for (const auto& value : tool->values) {
        values[value.first] = value.second;
    }
    fs::create_directories(LocationFolder(1));
    std::ofstream file(ConfigurationFile(tool));
    for (const auto& value : values) {
        file << value.first << '=' << value.second << '\n';
    }
    return file.good() ? 1 : 0;
}

char16_t* ToolAssist_GetDataFolder(const char16_t* path, int iDataLocation)
{
    return DataPath(path, iDataLocation);
}

char16_t* ToolAssist_GetDataFile(const char16_t* inFilePath, int iDataLocation)
{
    return DataPath(inFilePath, iDataLocation);
}

// The matching files in sorted order, each passed to the callback, joined with ';'. The regex is
// searched for in each file's name.
char16_t* ToolAssist_LoopOverAllData(const char16_t* inFilePath, const char16_t* regex,
                                     PathCallback pathEventHandler, bool isDirectory)
{
    fs::path root = fs::absolute(ToUtf8(inFilePath));
    std::vector<std::string> found;
    try {
        std::regex filter(ToUtf8(regex));
        std::error_code error;
        if (isDirectory) {
            for (const fs::directory_entry& entry : fs::recursive_directory_iterator(root, error)) {
                if (entry.is_regular_file() && std::regex_search(entry.path().filename().string(), filter)) {
                    found.push_back(entry.path().string());
                }
            }
        } else if (fs::is_regular_file(root) && std::regex_search(root.filename().string(), filter)) {
            found.push_back(root.string());
        }
    } catch (const std::regex_error&) {
        found.clear();
    }
    std::sort(found.begin(), found.end());

    std::string allNames;
    for (const std::string& path : found) {
        allNames += (allNames.empty() ? "" : ";") + path;
        char16_t* buf = NewBuffer(path);
        pathEventHandler(buf);
        free(buf);
    }
    return NewBuffer(allNames);
}

// An overlay of a group that already has one through this library is not added again; that
// overlay's id comes back instead.
char16_t* ToolAssist_CreateScreenOverlay(Tool* tool, const char16_t* imageName, const char16_t* treeItemName,
                                         int iScreenPosition, double horizontalSize, int iHorizontalUnit,
                                         double verticalSize, int iVerticalUnit, const char16_t* groupId)
{
    std::lock_guard<std::mutex> hold(lock_);
    std::string group = ToUtf8(groupId);
    for (const Overlay& overlay : overlays) {
        if (!group.empty() && overlay.groupId == group) {
            return NewBuffer(overlay.id);
        }
    }
    overlays.push_back({ "ScreenOverlay_" + std::to_string(overlays.size() + 1), ToUtf8(imageName),
                         ToUtf8(treeItemName), group, iScreenPosition, iHorizontalUnit, iVerticalUnit,
                         horizontalSize, verticalSize });
    return NewBuffer(overlays.back().id);
}

void* SessionManagerInterop_GetInterface(const char16_t* contextName)
{
    return new Session{ ToUtf8(contextName) };
}

void SessionManagerInterop_ReleaseInterface(Session* session)
{
    std::lock_guard<std::mutex> hold(lock_);
    listeners.erase(std::remove_if(listeners.begin(), listeners.end(),
                                   [session](const Listener& listener) { return listener.session == session; }),
                    listeners.end());
    delete session;
}

void SessionManagerInterop_FreeMemory(void* value)
{
    free(value);
}

char16_t* SessionManagerInterop_GetPropertyValue(Session* session, const char16_t* propertyName)
{
    std::lock_guard<std::mutex> hold(lock_);
    return NewBuffer(contexts[session->context][ToUtf8(propertyName)]);
}

void SessionManagerInterop_SetPropertyValue(Session* session, const char16_t* propertyName, const char16_t* propertyValue)
{
    std::string name = ToUtf8(propertyName);
    {
        std::lock_guard<std::mutex> hold(lock_);
        contexts[session->context][name] = ToUtf8(propertyValue);
    }
    RaisePropertyEvent(session, name);
}

void SessionManagerInterop_ClearPropertyValue(Session* session, const char16_t* propertyName)
{
    std::string name = ToUtf8(propertyName);
    {
        std::lock_guard<std::mutex> hold(lock_);
        contexts[session->context].erase(name);
    }
    RaisePropertyEvent(session, name);
}

void SessionManagerInterop_AttachPropertyEvent(Session* session, const char16_t* propertyName, PropertyCallback propertyEventHandler)
{
    std::lock_guard<std::mutex> hold(lock_);
    listeners.push_back({ session, ToUtf8(propertyName), propertyEventHandler });
}

void SessionManagerInterop_DetachPropertyEvent(Session* session, const char16_t* propertyName, PropertyCallback propertyEventHandler)
{
    std::lock_guard<std::mutex> hold(lock_);
    std::string name = ToUtf8(propertyName);
    listeners.erase(std::remove_if(listeners.begin(), listeners.end(),
                                   [&](const Listener& listener) {
                                       return listener.session == session && listener.propertyName == name &&
                                              listener.callback == propertyEventHandler;
                                   }),
                    listeners.end());
}

// Appends "SEVERITY: message" to SessionManager.log in the private-user data folder.
void SessionManagerInterop_LogMessage(Session* session, const char16_t* message, int errorLevel)
{
    static const std::map<int, std::string> severities = {
        { 5, "FATAL" }, { 10, "ERROR" }, { 15, "WARNING" }, { 20, "INFO" }, { 25, "DEBUG" }, { 30, "DEBUG2" }
    };
    auto severity = severities.find(errorLevel);
    std::lock_guard<std::mutex> hold(lock_);
    fs::create_directories(LocationFolder(1));
    std::ofstream log(LocationFolder(1) / "SessionManager.log", std::ios::app);
    log << (severity != severities.end() ? severity->second : std::to_string(errorLevel)) << ": "
        << ToUtf8(message) << '\n';
}

}
