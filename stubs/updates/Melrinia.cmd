@echo off
chcp 65001 >nul
echo Zaślepka klienta gry: klient został uruchomiony.
pause
