@echo off
rem Stand-in for the POS server program, a separate product that is not in this repo. The installed
rem start-server.cmd calls it with --data "<shop data folder>" --port <port>; it only reports them.
echo BK Restaurant POS server stand-in: %*
