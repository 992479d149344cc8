@echo off
rem Registers and starts the RennoDexPrintAgent Windows service, which runs the RennoDex.Windows.exe
rem beside this script with --print-agent-service. Run as administrator; the app starts it so.
chcp 65001 >nul
setlocal
set "SERVICE=RennoDexPrintAgent"
set "EXE=%~dp0RennoDex.Windows.exe"
if not exist "%EXE%" (
  echo Не найден %EXE%
  goto failed
)
net session >nul 2>&1 || (
  echo Запустите установку от имени администратора.
  goto failed
)
sc.exe query %SERVICE% >nul 2>&1 && (
  sc.exe stop %SERVICE% >nul 2>&1
  timeout /t 3 /nobreak >nul
  sc.exe delete %SERVICE% >nul || goto failed
  timeout /t 2 /nobreak >nul
)
sc.exe create %SERVICE% binPath= "\"%EXE%\" --print-agent-service" start= auto DisplayName= "RennoDex Print Agent" || goto failed
sc.exe description %SERVICE% "Печатает задания RennoDex на принтерах этого компьютера" >nul
sc.exe failure %SERVICE% reset= 86400 actions= restart/60000/restart/60000/restart/60000 >nul
sc.exe start %SERVICE% || goto failed
echo Служба агента печати RennoDex установлена и запущена.
pause
exit /b 0
:failed
echo Служба агента печати не установлена.
pause
exit /b 1
