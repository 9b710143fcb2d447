global using Xunit;
global using static Backend.Tests.Client;
