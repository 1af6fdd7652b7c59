/*
 * Stand-in for the SAT fiscal device and its vendor library (GERSAT.dll, BemaSAT32.dll, dllsat.dll,
 * SAT.dll, SATDLL.dll, C:\dllsat.dll). It exports only the two calls the program makes, with the
 * signatures of its DllImports, and answers each from its own input: the session number, 06000 for
 * a sale or 07000 for a cancellation, then the data received (base64) and, for a cancellation, the
 * access key. It signs and stores nothing.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

static __thread char *resposta = NULL;

static char *base64(const char *texto)
{
    static const char alfabeto[] = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/";
    const unsigned char *entrada = (const unsigned char *)(texto ? texto : "");
    size_t tamanho = strlen((const char *)entrada);
    char *saida = malloc(4 * ((tamanho + 2) / 3) + 1);
    char *p = saida;
    size_t i;

    for (i = 0; i < tamanho; i += 3)
    {
        uint32_t bloco = (uint32_t)entrada[i] << 16;
        if (i + 1 < tamanho) bloco |= (uint32_t)entrada[i + 1] << 8;
        if (i + 2 < tamanho) bloco |= entrada[i + 2];
        *p++ = alfabeto[(bloco >> 18) & 63];
        *p++ = alfabeto[(bloco >> 12) & 63];
        *p++ = i + 1 < tamanho ? alfabeto[(bloco >> 6) & 63] : '=';
        *p++ = i + 2 < tamanho ? alfabeto[bloco & 63] : '=';
    }
    *p = '\0';
    return saida;
}

static const char *responder(intptr_t numeroSessao, const char *codigo, const char *mensagem, const char *dados, const char *chaveAcesso)
{
    char *dadosBase64 = base64(dados);
    size_t tamanho = strlen(dadosBase64) + strlen(mensagem) + (chaveAcesso ? strlen(chaveAcesso) : 0) + 64;

    free(resposta);
    resposta = malloc(tamanho);
    snprintf(resposta, tamanho, "%ld|%s|0000|%s|||%s%s%s", (long)numeroSessao, codigo, mensagem, dadosBase64, chaveAcesso ? "|" : "", chaveAcesso ? chaveAcesso : "");
    free(dadosBase64);
    return resposta;
}

const char *EnviarDadosVenda(intptr_t numeroSessao, const char *codigoDeAtivacao, const char *dadosVenda)
{
    return responder(numeroSessao, "06000", "Emitido com sucesso", dadosVenda, NULL);
}

const char *CancelarUltimaVenda(intptr_t numeroSessao, const char *codigoDeAtivacao, const char *chaveAcesso, const char *dadosVenda)
{
    return responder(numeroSessao, "07000", "Cupom cancelado com sucesso", dadosVenda, chaveAcesso);
}
