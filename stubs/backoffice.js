// Stand-in for the back-office that receives the SAT replies: accepts the form POST that the program
// sends to http://<urlRetorno>, at any path, and prints each field it got. Port: $1, default 8080.
const http = require('http');
const porta = Number(process.argv[2] || 8080);

http.createServer((pedido, resposta) => {
    let corpo = '';
    pedido.on('data', parte => corpo += parte);
    pedido.on('end', () => {
        console.log(`${pedido.method} ${pedido.url}`);
        for (const [campo, valor] of new URLSearchParams(corpo)) {
            console.log(`  ${campo} = ${valor}`);
        }
        resposta.end('OK');
    });
}).listen(porta, '127.0.0.1', () => console.log(`back-office em http://127.0.0.1:${porta}/`));
