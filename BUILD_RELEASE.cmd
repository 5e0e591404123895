@echo off
rem Builds the customer release of Downloads Detective into release\ (Windows, .NET 10 SDK):
rem the app for win-x64, the Browser Companion host self-contained and single-file in release\BrowserHost\,
rem and the browser extension in release\BrowserExtension\.
setlocal
cd /d "%~dp0"
set "OUT=%~dp0release"
if exist "%OUT%" rmdir /s /q "%OUT%"
dotnet publish src\DownloadsDetective\DownloadsDetective.csproj -c Release -r win-x64 --self-contained true -o "%OUT%" || goto :fail
dotnet publish src\DownloadsDetective.BrowserHost\DownloadsDetective.BrowserHost.csproj -c Release -r win-x64 --self-contained true -p:PublishSingleFile=true -o "%OUT%\BrowserHost" || goto :fail
xcopy /e /i /y src\BrowserExtension "%OUT%\BrowserExtension" >nul || goto :fail
"%OUT%\BrowserHost\DownloadsDetective.BrowserHost.exe" --self-test || goto :fail
echo Release ready: %OUT%
exit /b 0
:fail
echo BUILD_RELEASE failed.
exit /b 1
