; Stand-in for the machine's system ROM, not that firmware: a small Z80 program with its entry points
; (READY $0402, KEYWAIT $1A33, KEYCHK $1E80) and system variables, so the emulated machine runs here.
; It boots to a RETURN prompt, then reads direct commands: RUN [n], CLEAR, CSAVE "name", CLOAD ["name"].
; RUN walks the program; INPUT, GOTO and END are obeyed, other statements are skipped.
TTYPOS:	equ 0x3800
CURRAM:	equ 0x3801
TOPMEM:	equ 0x384b
CURLIN:	equ 0x384d
TXTTAB:	equ 0x384f
FILNAM:	equ 0x3851
FILNAF:	equ 0x3857
BUF:	equ 0x3860
VARTAB:	equ 0x38d6
ARYTAB:	equ 0x38d8
STREND:	equ 0x38da
	org 0
	ld sp,0x3900
	ld hl,0x3900
probe:	ld (hl),0x55		; the first page that does not keep a byte ends RAM
	ld a,(hl)
	cp 0x55
	jr nz,top
	inc h
	jr probe
top:	dec h
	ld (TOPMEM),hl
	ld hl,0x3000
	ld (CURRAM),hl
	ld de,0x3001
	ld bc,999
	ld (hl),32
	ldir
	ld hl,hello
	call prints
start:	call KEYWAIT
	cp 13
	jr nz,start
	ld hl,0x3901
	ld (TXTTAB),hl
	xor a
	ld (0x3900),a
	ld (hl),a
	inc hl
	ld (hl),a
	inc hl
	ld (VARTAB),hl
	jp clear
hello:	db "Stand-in ROM: press RETURN",13,0
ok:	db "Ok",13,0
break:	db 13,"Break",13,0
sRUN:	db "RUN",0
sCLEAR:	db "CLEAR",0
sCSAVE:	db "CSAVE",0
sCLOAD:	db "CLOAD",0
	ds 0x0402-$
READY:	ld sp,(TOPMEM)
	ld hl,0xffff
	ld (CURLIN),hl
	ld hl,ok
	call prints
	call getln
	ld hl,BUF
	ld de,sRUN
	call match
	jp z,run
	ld de,sCLEAR
	call match
	jp z,clear
	ld de,sCSAVE
	call match
	jp z,csave
	ld de,sCLOAD
	call match
	jp z,cload
	jr READY
clear:	ld hl,(VARTAB)
	ld (ARYTAB),hl
	ld (STREND),hl
	jr READY
run:	call num
find:	ld hl,(TXTTAB)		; the first line numbered DE or more
f1:	call chkend
	push hl
	inc hl
	inc hl
	ld a,(hl)
	inc hl
	ld h,(hl)
	ld l,a
	or a
	sbc hl,de
	pop hl
	jr nc,line
	call next
	jr f1
line:	call chkend
	call KEYCHK
	cp 3
	jr z,brk
	push hl
	inc hl
	inc hl
	ld e,(hl)
	inc hl
	ld d,(hl)
	inc hl
	ld (CURLIN),de
	call skipsp
	inc hl
	cp 0x80			; END
	jp z,READY
	cp 0x88			; GOTO
	jr nz,l2
	call num
	pop hl
	jr find
l2:	cp 0x84			; INPUT
	call z,input
	pop hl
	call next
	jr line
input:	ld a,'?'
	call putc
getln:	ld hl,BUF		; a line into BUF through KEYWAIT, with echo
	ld b,0
g1:	call KEYWAIT
	cp 3
	jr z,brk
	cp 13
	jr z,g2
	ld c,a
	ld a,b
	cp 71
	jr nc,g1
	ld (hl),c
	inc hl
	inc b
	ld a,c
	call putc
	jr g1
g2:	ld (hl),0
	jr putc
brk:	ld hl,break
	call prints
	jp READY
chkend:	ld a,(hl)
	inc hl
	or (hl)
	dec hl
	ret nz
	jp READY
next:	ld a,(hl)
	inc hl
	ld h,(hl)
	ld l,a
	ret
match:	push hl			; Z and HL past it when HL starts with the text at DE
m1:	ld a,(de)
	or a
	jr z,m2
	cp (hl)
	inc hl
	inc de
	jr z,m1
	pop hl
	ret
m2:	pop af
	xor a
	ret
skipsp:	ld a,(hl)
	cp 32
	ret nz
	inc hl
	jr skipsp
num:	ld de,0			; the decimal number at HL into DE
	call skipsp
n1:	ld a,(hl)
	sub '0'
	cp 10
	ret nc
	inc hl
	push hl
	ld h,d
	ld l,e
	add hl,hl
	add hl,hl
	add hl,de
	add hl,hl
	ld e,a
	ld d,0
	add hl,de
	ex de,hl
	pop hl
	jr n1
prints:	ld a,(hl)
	or a
	ret z
	call putc
	inc hl
	jr prints
putc:	push af			; A into screen RAM at CURRAM; CR starts a new row, scrolling at the bottom
	push bc
	push de
	push hl
	ld hl,(CURRAM)
	ld de,TTYPOS
	cp 13
	jr z,p1
	ld (hl),a
	inc hl
	ld a,(de)
	inc a
	ld (de),a
	cp 40
	jr nz,p3
	jr p2
p1:	ld a,(de)
	neg
	add a,40
	ld c,a
	ld b,0
	add hl,bc
p2:	xor a
	ld (de),a
	ld de,0x33e8
	push hl
	sbc hl,de
	pop hl
	jr c,p3
	ld hl,0x3028
	ld de,0x3000
	ld bc,960
	ldir
	ld h,d
	ld l,e
	ld (hl),32
	inc de
	ld c,39
	ldir
	ld hl,0x33c0
p3:	ld (CURRAM),hl
	pop hl
	pop de
	pop bc
	pop af
	ret
name:	ld b,6			; up to six characters between quotes into DE, blank-padded
	call skipsp
	cp '"'
	jr nz,nm1
	inc hl
nm1:	ld a,(hl)
	cp '"'
	jr z,nm2
	or a
	jr z,nm2
	inc hl
	jr nm3
nm2:	ld a,32
nm3:	ld (de),a
	inc de
	djnz nm1
	ret
csave:	ld de,FILNAM
	call name
	call wsync
	ld hl,FILNAM
	ld e,6
cs1:	ld a,(hl)
	call wbyte
	inc hl
	dec e
	jr nz,cs1
	call wsync
	ld hl,(TXTTAB)
cs2:	ld a,(hl)
	call wbyte
	inc hl
	ld de,(VARTAB)
	push hl
	or a
	sbc hl,de
	pop hl
	jr c,cs2
	jp READY
wsync:	ld e,12			; twelve $FF and a $00
ws1:	ld a,0xff
	call wbyte
	dec e
	jr nz,ws1
	xor a
wbyte:	push bc			; start bit 0, eight bits from the top, two stop bits 1
	ld c,a
	or a
	call wbit
	ld b,8
wb1:	rl c
	call wbit
	djnz wb1
	scf
	call wbit
	scf
	call wbit
	pop bc
	ret
wbit:	push bc			; the bit in carry: two cycles, high then low, of 1800 Hz for 1 or 900 Hz for 0
	ld b,4
	ld c,122
	jr nc,wt1
	ld c,60
wt1:	ld a,b
	and 1
	xor 1
	out (0xfc),a
	ld a,c
wt2:	dec a
	jr nz,wt2
	djnz wt1
	pop bc
	ret
cload:	ld de,FILNAF
	call name
	call rsync
	ld e,6
cl1:	call rbyte
	dec e
	jr nz,cl1
	call rsync
	ld hl,(TXTTAB)
	ld e,0
cl2:	call rbyte		; program bytes until three zero bytes in a row
	ld (hl),a
	inc hl
	inc e
	or a
	jr z,cl3
	ld e,0
cl3:	ld a,e
	cp 3
	jr nz,cl2
	ld (VARTAB),hl
	jp clear
rsync:	call rbyte
	or a
	jr nz,rsync
	ret
rbyte:	call cycle		; wait for the long cycles of a start bit
	jr z,rb2
	cp 83
	jr c,rbyte
	call cycle
	ld d,8
rb1:	call cycle
	call cycle
	cp 83			; carry: a short cycle, a 1 bit
	rl c
	dec d
	jr nz,rb1
	ld a,c
	ret
rb2:	call KEYCHK		; no tape signal: CTRL-C gives up
	cp 3
	jp z,READY
	jr rbyte
cycle:	ld b,0			; loops of 36 T-states to the next rising edge into A; Z when none comes
c1:	inc b
	ret z
	in a,(0xfc)
	rra
	jr c,c1
c2:	inc b
	ret z
	in a,(0xfc)
	rra
	jr nc,c2
	ld a,b
	ret
	ds 0x1a33-$
KEYWAIT: call KEYCHK
	or a
	jr z,KEYWAIT
	ret
	ds 0x1e80-$
KEYCHK:	xor a
	ret
