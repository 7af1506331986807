// Stand-in do instalador do CallDosCria que o servidor entrega: espera o app (o pid depois de
// --atualizar) sair e diz que instalaria a versão nova. Não instala nada.
using System.Diagnostics;

var pid = int.Parse(args[Array.IndexOf(args, "--atualizar") + 1]);
try
{
    while (true) // o Mono não espera por um processo que não é filho dele: pergunta até o app sumir
    {
        Process.GetProcessById(pid).Dispose();
        Thread.Sleep(200);
    }
}
catch (ArgumentException) { }
Console.WriteLine($"instalador: o processo {pid} saiu; aqui a versão nova do CallDosCria seria instalada");
